/*
 * Loads sidecar subtitle files: ReadBytesAsync reads at most MaxBytes of a file through its
 * source's file system on a thread-pool thread, and Parse decodes those bytes to text and passes
 * them to SubtitleParsers.
 */
using System.Globalization;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.Text;

namespace OSViewer.Core.Subtitles;

// Reads subtitle files off the calling thread and parses them into tracks
public sealed class SubtitleLoader : ISubtitleLoader
{
    public const int MaxBytes = 8 * 1024 * 1024;

    private readonly IFileSystemProvider fileSystems;
    private readonly ITextDecoding decoding;
    /// <summary>
    /// Invoked on each Parse call, so tracks are ranked against the culture current at that moment.
    /// </summary>
    private readonly Func<CultureInfo> culture;

    public SubtitleLoader(IFileSystemProvider fileSystems, ITextDecoding decoding, Func<CultureInfo> culture)
    {
        this.fileSystems = fileSystems;
        this.decoding = decoding;
        this.culture = culture;
    }

    public Task<byte[]> ReadBytesAsync(Source source, FileEntry file, CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            // The file is opened from offset 0, and ct is passed to Task.Run, the open and the
            // bounded read.
            await using var stream = await fileSystems.Get(source).OpenReadAsync(file, 0, ct).ConfigureAwait(false);
            var content = await BoundedRead.ReadAsync(stream, MaxBytes, file.Size, ct).ConfigureAwait(false);
            return content.ToArray();
        }, ct);
    }

    public IReadOnlyList<SubtitleTrack> Parse(byte[] bytes, FileEntry file, string? encoding)
    {
        var text = decoding.Decode(bytes, bytes.Length, encoding);
        return SubtitleParsers.Parse(text, file.Extension, file.Name, culture());
    }
}
