using System.Threading.Tasks;

namespace OSViewer.Remote.Smb;

using OSViewer.Core.Domain;
using OSViewer.Remote.Internal;
using SMBLibrary;
using SMBLibrary.Client;
using Stream = System.IO.Stream;

/// <summary>
/// A read stream over a file that stays open for the whole body. One response
/// may carry less than a chunk, so a body is a sequence of reads walking an
/// offset up to its size, and the handle closes when the stream is disposed.
/// The handle belongs to the lane that opened it, so a chunk that comes back
/// under another generation of that lane's session is not read. One chunk
/// ahead is read in parallel, which is what keeps the wire full.
/// </summary>
internal sealed class SmbFileStream : ReadOnlyStream
{
    private readonly SmbFileSystem _owner;
    private readonly ISMBFileStore _store;
    private readonly object _handle;
    private readonly long _generation;
    private readonly long _size;
    private readonly int _chunkSize;
    private long _position;
    private byte[]? _current;
    private int _currentLength;
    private int _offset;
    private bool _finished;
    /// <summary>
    /// At most one read runs ahead, tagged with the offset it starts at, and it is used only when
    /// the next read begins exactly there.
    /// </summary>
    private (long Start, Task<(byte[] Data, int Length)> Task)? _ahead;
    private int _closed;

    public SmbFileStream(SmbFileSystem owner, ISMBFileStore store, object handle, long generation,
                         long position, long size, int chunkSize)
    {
        _owner = owner;
        _store = store;
        _handle = handle;
        _generation = generation;
        _position = position;
        _size = size;
        _chunkSize = chunkSize;
    }

    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_closed != 0, this);
        if (buffer.Length == 0) return 0;
        if (_current is null || _offset >= _currentLength)
        {
            if (!await NextChunkAsync(ct).ConfigureAwait(false)) return 0;
        }
        // A read never spans two chunks, so it may return fewer bytes than asked. The position
        // follows what the caller took, not what was fetched.
        var copy = Math.Min(buffer.Length, _currentLength - _offset);
        _current.AsMemory(_offset, copy).CopyTo(buffer);
        _offset += copy;
        _position += copy;
        return copy;
    }

    private async Task<bool> NextChunkAsync(CancellationToken ct)
    {
        _current = null;
        _offset = 0;
        _currentLength = 0;
        // A negative size means the size is unknown, and then only an empty read ends the body.
        if (_finished || _size >= 0 && _position >= _size) return false;
        // A chunk the server returns in full is followed by the next one
        // immediately, so it is already on its way before the consumer has
        // drained the one in hand. The prefetch reads under the same lock as
        // any other, which is what spares it racing anyone else's session.
        (byte[] Data, int Length) chunk;
        if (_ahead is { } ahead && ahead.Start == _position)
        {
            // Cancellation abandons only this wait, not the read already under way, which stays
            // tracked until it completes, so Dispose still waits for it before closing the handle.
            try { chunk = await ahead.Task.WaitAsync(ct).ConfigureAwait(false); }
            finally { if (ahead.Task.IsCompleted) _ahead = null; }
        }
        else
        {
            // A prefetch at another position is let finish before this read.
            await DropAheadAsync().ConfigureAwait(false);
            chunk = await Task.Run(() => ReadAt(_position), ct).ConfigureAwait(false);
        }
        // End of file marks the body finished, so later reads return 0 without another round trip.
        if (chunk.Length <= 0)
        {
            _finished = true;
            return false;
        }
        _current = chunk.Data;
        _currentLength = chunk.Length;
        var next = _position + chunk.Length;
        // The prefetch starts at wherever this chunk really ended, and only below a known size.
        // With a size of 3,000,000 and 1,048,576-byte chunks, prefetches start at 1,048,576 and
        // 2,097,152, and none at 3,000,000.
        if (_size >= 0 && next < _size && _ahead is null)
        {
            _ahead = (next, Task.Run(() => ReadAt(next)));
        }
        return true;
    }

    /// <summary>One read at an offset, the chunk narrowed at the end of the file.</summary>
    private (byte[] Data, int Length) ReadAt(long start)
    {
        // With a size of 2,500,000 and a start of 2,097,152, the last read asks for 402,848 bytes
        // rather than a whole chunk.
        var length = _size >= 0 ? (int)Math.Min(_chunkSize, _size - start) : _chunkSize;
        return _owner.ReadChunk(_store, _handle, _generation, start, length);
    }

    /// <summary>
    /// Lets a prefetch that is no longer wanted finish, whatever its outcome.
    /// </summary>
    private async Task DropAheadAsync()
    {
        if (_ahead is not { } ahead) return;
        _ahead = null;
        try { await ahead.Task.ConfigureAwait(false); }
        catch (Exception) { /* an abandoned body's read may still fault */ }
    }

    protected override void Dispose(bool disposing)
    {
        // The handle closes under its lane's lock, and after whatever the
        // prefetch has in flight: closed under an outstanding read, the
        // command orphans with it on the far end. The wait runs detached, so
        // disposing never blocks on a lane's lock.
        if (disposing && Interlocked.Exchange(ref _closed, 1) == 0)
        {
            var pending = _ahead?.Task;
            _ahead = null;
            _current = null;
            _ = Task.Run(async () =>
            {
                if (pending is not null)
                {
                    // The prefetch gets at most five seconds, and then the handle closes
                    // regardless.
                    try { await pending.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                    catch (Exception) { }
                }
                _owner.CloseHandle(_store, _handle, _generation);
            });
        }
        base.Dispose(disposing);
    }
}
