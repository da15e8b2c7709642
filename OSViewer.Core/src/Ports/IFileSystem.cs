using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

/// <summary>
/// One protocol's view of a source: list a folder, read a file from an offset. Disposing closes the
/// connection.
/// </summary>
public interface IFileSystem : IDisposable
{
    FileEntry Root { get; }

    Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry dir, CancellationToken ct = default);

    Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default);

    /// <summary>The file's size in bytes, or -1 when the server cannot tell.</summary>
    Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default);

    /// <summary>The path a folder is shown under when browsing starts there; null when the protocol has none.</summary>
    string? StartPathOf(FileEntry dir) => null;

    /// <summary>A path the player can open directly, or null when the file is not on this machine.</summary>
    string? LocalPath(FileEntry file) => null;
}
