namespace OSViewer.Core.Text;

/// <summary>Reads a stream up to a byte limit, telling whether more was left. The stream is not disposed.</summary>
public static class BoundedRead
{
    public readonly record struct Content(byte[] Buffer, int Length, bool Truncated)
    {
        public byte[] ToArray() => Buffer.AsSpan(0, Length).ToArray();
    }

    /// <param name="reportedSize">The size the server reported, -1 when unknown; only sizes the first buffer.</param>
    public static async Task<Content> ReadAsync(Stream stream, int maxBytes, long reportedSize, CancellationToken ct)
    {
        var buffer = new byte[(int)Math.Clamp(reportedSize >= 0 ? reportedSize : 64 * 1024, 1, maxBytes)];
        var length = 0;
        while (length < maxBytes)
        {
            if (length == buffer.Length)
                Array.Resize(ref buffer, (int)Math.Min((long)buffer.Length * 2, maxBytes));
            var read = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
            if (read == 0) return new Content(buffer, length, false);
            length += read;
        }
        // The limit is reached: one more byte tells whether the file went on.
        var probe = new byte[1];
        var more = await stream.ReadAsync(probe, ct).ConfigureAwait(false) > 0;
        return new Content(buffer, length, more);
    }
}
