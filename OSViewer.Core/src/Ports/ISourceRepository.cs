using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

/// <summary>
/// Persists sources by id: Save returns a long id, and Get and Delete each take one.
/// </summary>
public interface ISourceRepository
{
    IReadOnlyList<Source> Sources { get; }
    event Action? Changed;
    Source? Get(long id);
    long Save(Source source);
    void Delete(long id);
}
