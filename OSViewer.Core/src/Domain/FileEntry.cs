/*
 * Models a listing item; folders always report Folder kind, and a name starting with a dot counts
 * as hidden even without the flag.
 */
namespace OSViewer.Core.Domain;

public sealed record FileEntry(string Name, string Path, bool IsDirectory, long Size = -1L,
    long Modified = 0L, string? MimeType = null, bool Hidden = false, int FixedOrder = 0)
{
    public MediaKind Kind => IsDirectory ? MediaKind.Folder : MediaKinds.Of(Name, MimeType);

    public string Extension => Names.Extension(Name);

    public string BaseName
    {
        get
        {
            // Only the last dot counts, so "a.tar.gz" gives "a.tar".
            var dot = Name.LastIndexOf('.');

            return dot < 0
                ? Name
                : Name[..dot];
        }
    }

    public bool IsHidden => Hidden || Name.StartsWith('.');
}
