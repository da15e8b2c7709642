using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

/// <summary>
/// Lists known sources, finds one by id and renames one. DiscoverAsync can be forced and cancelled,
/// and Changed carries no arguments.
/// </summary>
public interface ISourceDirectory
{
    IReadOnlyList<Source> All { get; }
    event Action? Changed;
    Source? Find(long id);
    Task DiscoverAsync(bool force = false, CancellationToken ct = default);
    void Rename(Source source, string name);
}
