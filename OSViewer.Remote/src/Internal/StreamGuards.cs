/*
 * Provides stream wrappers for reading remote responses. ReadOnlyStream supplies a forward-only,
 * read-only base. ClosingStream runs a callback once when it is disposed, and LimitedStream makes
 * reads fail once a byte budget is exceeded. SkipAsync discards a number of bytes by reading them.
 */
namespace OSViewer.Remote.Internal;

/// <summary>
/// Derives from IOException, so callers that already catch I/O errors also handle an oversized
/// response.
/// </summary>
internal sealed class ResponseTooLargeException(long limit) : IOException($"Response larger than {limit} bytes");

/// <summary>
/// Base for the forward-only, read-only stream wrappers.
/// </summary>
internal abstract class ReadOnlyStream : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>
/// Runs the close callback exactly once, even when disposing the inner stream fails; that failure is swallowed.
/// </summary>
internal sealed class ClosingStream(Stream inner, Action onClose) : ReadOnlyStream
{
    private int _closed;

    public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => inner.Read(buffer);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        inner.ReadAsync(buffer, offset, count, ct);

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        inner.ReadAsync(buffer, ct);

    protected override void Dispose(bool disposing)
    {
        // A dispose from a finaliser does nothing, and the exchange lets only the first of several
        // Dispose calls proceed.
        if (!disposing || Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { inner.Dispose(); } catch { }
        finally { onClose(); }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Fails a read once more than the limit has been read in total; an oversized response is an observable read failure.
/// </summary>
internal sealed class LimitedStream(Stream inner, long limit) : ReadOnlyStream
{
    private long _count;

    public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
    public override int Read(Span<byte> buffer) => Count(inner.Read(buffer));
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        Count(await inner.ReadAsync(buffer.AsMemory(offset, count), ct).ConfigureAwait(false));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        Count(await inner.ReadAsync(buffer, ct).ConfigureAwait(false));

    private int Count(int read)
    {
        // Zero marks end of stream and passes through uncounted.
        if (read <= 0) return read;
        _count += read;
        // The bytes are checked after the read that crosses the limit. With a limit of 100, reads
        // of 60 and 50 bytes make the second read throw at 110, while a total of exactly 100 is
        // allowed.
        if (_count > limit) throw new ResponseTooLargeException(limit);
        return read;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}

internal static class StreamSkipping
{
    /// <summary>Reads and discards up to <paramref name="count"/> bytes, stopping early at end of stream.</summary>
    public static async Task SkipAsync(Stream input, long count, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        while (count > 0)
        {
            // Each read asks for at most 64 KiB, so the int cast cannot overflow: skipping 100000
            // bytes takes a read of up to 65536 and then one for the rest.
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), ct).ConfigureAwait(false);
            // A stream that ends early stops the skip without any error.
            if (read <= 0) break;
            count -= read;
        }
    }

}
