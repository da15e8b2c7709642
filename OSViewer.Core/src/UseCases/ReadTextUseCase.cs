using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.Text;

namespace OSViewer.Core.UseCases;

/// <summary>
/// Reads a text file on demand. Bounded by <see cref="MaxBytes"/> regardless of
/// file size; the caller sees whether we stopped early rather than being handed a
/// silently truncated document.
///
/// Reads as a stream through the provider and decodes off the calling thread:
/// the file may live on a remote source, and charset detection scans the whole
/// buffer.
/// </summary>
public sealed class ReadTextUseCase(
    IFileSystemProvider fileSystems,
    ITextDecoding decoding,
    ISettingsRepository settings)
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    public sealed record Result(string Text, bool Truncated);

    /// <summary>The raw bytes of a bounded read: everything before decoding.</summary>
    /// <remarks>
    /// Decoding is deferred on purpose, so a caller that never shows the text does
    /// not pay for detection and decoding.
    /// </remarks>
    public sealed record Raw(byte[] Bytes, int Length, bool Truncated);

    /// <summary>
    /// Caller supplies an explicit <paramref name="encoding"/> when the user has
    /// overridden the encoding from settings.
    /// </summary>
    public async Task<Result> ReadAsync(
        Source source,
        FileEntry file,
        string? encoding = null,
        int maxBytes = MaxBytes,
        CancellationToken ct = default)
    {
        // Bytes are read before any decoding starts, so a failed read never reaches the decoder.
        var raw = await ReadBytesAsync(source, file, maxBytes, ct).ConfigureAwait(false);
        // An explicit encoding wins; otherwise settings are read on each call, so a changed
        // setting applies to the next read.
        var chosen = encoding ?? settings.Settings.SubtitleEncoding;
        var text = await Task.Run(() => decoding.Decode(raw.Bytes, raw.Length, chosen), ct)
            .ConfigureAwait(false);
        return new Result(text, raw.Truncated);
    }

    /// <summary>Decode an already-read <paramref name="raw"/> buffer; no I/O.</summary>
    public string Decode(Raw raw, string? encoding = null)
        => decoding.Decode(raw.Bytes, raw.Length, encoding ?? settings.Settings.SubtitleEncoding);

    public Task<Raw> ReadBytesAsync(
        Source source,
        FileEntry file,
        int maxBytes = MaxBytes,
        CancellationToken ct = default)
        => Task.Run(
            async () =>
            {
                // Checked inside the task, so a zero or negative maxBytes faults the returned task
                // instead of throwing from the call itself.
                ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

                var input = await fileSystems.Get(source)
                    .OpenReadAsync(file, 0, ct)
                    .ConfigureAwait(false);
                // The stream is disposed on every path out, including a failed or cancelled read.
                await using var _ = input.ConfigureAwait(false);
                var bytes = await BoundedRead.ReadAsync(input, maxBytes, file.Size, ct)
                    .ConfigureAwait(false);
                // Length travels beside Buffer because decoding is given Length, not the array's
                // own length.
                return new Raw(bytes.Buffer, bytes.Length, bytes.Truncated);
            }, ct);
}
