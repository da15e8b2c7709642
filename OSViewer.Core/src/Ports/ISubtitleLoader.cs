/*
 * Reads a subtitle file's raw bytes from a source, which Parse then turns into tracks for that
 * file using an optional encoding name.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface ISubtitleLoader
{
    Task<byte[]> ReadBytesAsync(Source source, FileEntry file, CancellationToken ct = default);

    IReadOnlyList<SubtitleTrack> Parse(byte[] bytes, FileEntry file, string? encoding);
}
