using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

public static class LocalEntries
{
    /// <summary>
    /// The modified time is stored as Unix epoch milliseconds, the form Format.Date reads.
    /// </summary>
    public static FileEntry File(FileInfo info) => new(
        Name: info.Name, Path: info.FullName, IsDirectory: false,
        Size: info.Length, Modified: new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds());

    /// <summary>
    /// A drive root like "C:\" has no file name, so its full path is used as the name. Size -1 and
    /// Modified 0 make the size and date display as empty.
    /// </summary>
    public static FileEntry Folder(string path) => new(
        Name: Path.GetFileName(path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : path,
        Path: path, IsDirectory: true,
        Size: -1, Modified: 0);
}
