using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Remote.Streaming;

/// <summary>
/// Serves a remote file to infuse as a plain HTTP URL. infuse will not take credentials
/// in a URL nor speak AFP, FTP, NFS, SFTP or SMB, so the file is re-served over HTTP from
/// the machine that already holds the link.
///
/// The listener binds to loopback only. infuse plays from the same machine, so nothing
/// is gained by exposing this one to the network.
/// </summary>
public sealed partial class MediaStreamServer : IDisposable
{
    /// <summary>Sockets holding an established stream.</summary>
    private const int MaxConnections = 32;

    /// <summary>
    /// Sockets before a request line has been parsed. Counted separately so a flood of
    /// connections that never send one cannot crowd out players that already connected.
    /// </summary>
    private const int MaxUnauthenticated = 64;

    /// <summary>The size of each read from the file and each write of the body.</summary>
    private const int BufferSize = 256 * 1024;

    /// <summary>How long a request may take to arrive once a connection is accepted.</summary>
    private static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// How long a kept-alive connection may wait for its next request. A player opens
    /// several at once for seeking and playing, so these are held rather than refused;
    /// the bounded counts are what stop an idle holding from running you out of handles.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Long enough for a player to start reading, not to sit on a dead connection.</summary>
    private static readonly TimeSpan HeaderWriteTimeout = TimeSpan.FromSeconds(10);

    private readonly IFileSystemProvider _fileSystems;
    private readonly Action<string>? _log;
    private readonly int _port;
    private readonly string _expectedHost;
    /// <summary>
    /// Port 0 lets the system choose a free port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<string, Entry> _entries = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _connections = new(MaxConnections, MaxConnections);
    private readonly SemaphoreSlim _unauthenticated = new(MaxUnauthenticated, MaxUnauthenticated);

    public MediaStreamServer(IFileSystemProvider fileSystems, Action<string>? log = null)
    {
        _fileSystems = fileSystems;
        _log = log;
        _listener.Start();
        // The port is known only once Start has bound the socket.
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The Host check compares against this exact string. Invariant culture keeps the port
        // digits ASCII.
        _expectedHost = string.Create(CultureInfo.InvariantCulture, $"127.0.0.1:{_port}");
        _ = AcceptLoop();
    }

    internal int Port => _port;

    /// <summary>
    /// The URL infuse is given. The file is read by whoever holds this URL, with that
    /// source's own link and credentials; nothing about them is in the URL itself.
    /// </summary>
    public string Register(Source source, FileEntry file)
    {
        // 16 random bytes give 32 lowercase hex characters. The token is the only thing that
        // selects a file.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _entries[token] = new Entry(source, file);

        // The name rides along because players pick a demuxer by extension, and a URL
        // with no extension leaves them guessing between mp4, mov and nothing at all.
        var name = Uri.EscapeDataString(file.Name);
        return $"http://{_expectedHost}/{token}/{name}";
    }

    /// <summary>
    /// Drops a URL and cancels everything reading its file, in-flight open or streaming.
    /// Without this the registration only ends when the server is disposed, and every
    /// file played over the session stays live. A URL that is already gone is a no-op.
    /// </summary>
    public void Unregister(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return;
        }

        var token = TokenOf(uri.AbsolutePath);
        if (token is null || !_entries.TryRemove(token, out var entry))
        {
            return;
        }

        // Removal happens first, so new requests get a 404 while in-flight ones are aborted.
        entry.Gone.Cancel();
    }

    private static string? TokenOf(string path)
    {
        // Empty segments are dropped, so "//abc/x" still yields abc.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0] : null;
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                // A failed accept is retried while the server runs.
                continue;
            }

            // Until a request line has been read this is a slot anyone can take for the
            // cost of a SYN; once a connection is opened, its count moves to the holding
            // budget. Without this the header timeout is the entire defence.
            if (!_unauthenticated.Wait(0))
            {
                client.Dispose();
                continue;
            }

            // Never blocks the accept: holding the connection count inside the loop would
            // also stop it accepting work that a waiting connection releases.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        var holdsPending = true;
        var holdsConnection = false;
        try
        {
            using (client)
            {
                // NoDelay stops a small header from being held back waiting for more data.
                client.NoDelay = true;
                var stream = client.GetStream();

                // Requests on a connection run one after another; HTTP/1.1's pipelining is
                // answered in order, so no concurrency is needed.
                var first = true;
                while (!_stop.IsCancellationRequested)
                {
                    // The first request gets 1.5 seconds; each later request on the connection may
                    // wait up to 60 seconds.
                    var request = await ReadHeaderAsync(
                        stream, first ? HeaderTimeout : IdleTimeout, _stop.Token).ConfigureAwait(false);
                    first = false;

                    // A 400 for a request the client never finished sending would only
                    // win a race against reading it.
                    if (request is null)
                    {
                        // Null covers a closed connection, headers that fill 8 KiB without a blank
                        // line, and a request line with no target.
                        return;
                    }

                    var rejection = Check(request);
                    if (rejection is not null)
                    {
                        await WriteStatusAsync(stream, rejection).ConfigureAwait(false);
                        return;
                    }

                    // Only the first accepted request on a connection takes a holding slot; later
                    // requests on it reuse that slot.
                    if (!holdsConnection)
                    {
                        // Over the bound a connection waits briefly for a seeking player to
                        // finish one. Refusing at once turns its many parallel connections
                        // into an instant failure; no free slot after that is an honest 503.
                        if (!await _connections.WaitAsync(TimeSpan.FromSeconds(5), _stop.Token)
                                               .ConfigureAwait(false))
                        {
                            await WriteStatusAsync(stream, "503 Service Unavailable")
                                .ConfigureAwait(false);
                            return;
                        }

                        holdsConnection = true;
                        // The slot moves from the pending budget to the holding budget only after
                        // a holding slot is won. Each flag tracks exactly one count, and the
                        // finally block releases by the flags, so neither count is released twice.
                        _unauthenticated.Release();
                        holdsPending = false;
                    }

                    if (!await RespondAsync(stream, request).ConfigureAwait(false))
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A client that has gone, a timeout and a stopping server all end the
            // connection without being reported.
        }
        finally
        {
            if (holdsPending)
            {
                _unauthenticated.Release();
            }
            if (holdsConnection)
            {
                _connections.Release();
            }
        }
    }

    /// <summary>The response status for a request, or null when it should be answered.</summary>
    private string? Check(Request request)
    {
        if (request.Host is not { } host ||
            (!host.Equals(_expectedHost, StringComparison.Ordinal) &&
             !host.Equals($"127.0.0.1", StringComparison.Ordinal)))
        {
            // Only a Host this server recognises. Binding to loopback alone would still
            // hand the file to anything on this machine that knows the URL format, and a
            // forged Host is also how this is made to proxy to somewhere else.
            return "400 Bad Request";
        }

        var token = TokenOf(request.Path);
        // RespondAsync looks the token up again. An entry unregistered between the two lookups
        // gets a 404 there.
        if (token is null || !_entries.ContainsKey(token))
        {
            return "404 Not Found";
        }

        // The comparison is case-sensitive, so a lowercase get is answered 405.
        return request.Method is "GET" or "HEAD" ? null : "405 Method Not Allowed";
    }

    /// <summary>
    /// Reads one request's headers. A request here never has a body, so this stops at the
    /// blank line; an implementation that tried to "finish reading the body" would hang on
    /// the next request followed by the wait for one that never arrives.
    /// </summary>
    private static async Task<Request?> ReadHeaderAsync(
        NetworkStream stream, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        // Allocated per request and bounded at 8 KiB, so it costs one allocation.
        var buffer = new byte[8192];
        var length = 0;
        string? text;
        while (true)
        {
            if (length == buffer.Length)
            {
                return null;
            }

            // The deadline covers the whole header, not each read, so trickling bytes does not
            // extend it. One byte at a time, so nothing past the blank line is taken: those bytes
            // are the next request on the connection.
            var read = await stream.ReadAsync(buffer.AsMemory(length, 1), deadline.Token).ConfigureAwait(false);
            if (read <= 0)
            {
                return null;
            }

            length += read;
            // The whole buffer is decoded again after each read. Bytes outside ASCII become '?'.
            text = Encoding.ASCII.GetString(buffer, 0, length);
            if (text.Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                break;
            }
        }

        var lines = text[..text.IndexOf("\r\n\r\n", StringComparison.Ordinal)].Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2)
        {
            return null;
        }

        ByteRange? range = null;
        string? host = null;
        var keepAlive = true;
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name.Equals("Range", StringComparison.OrdinalIgnoreCase))
            {
                // When a header repeats, the last Range and the last Host win.
                range = ParseRange(value);
            }
            else if (name.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                host = value;
            }
            else if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase) &&
                     value.Equals("close", StringComparison.OrdinalIgnoreCase))
            {
                keepAlive = false;
            }
        }

        // The target is unescaped before its first segment is taken as the token.
        return new Request(requestLine[0], Uri.UnescapeDataString(requestLine[1]), host, range, keepAlive);
    }

    private static ByteRange? ParseRange(string value)
    {
        // A player sends one range; multipart/byteranges would be several parts with
        // their own headers, which nothing that plays media asks for.
        if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Six characters skip "bytes=", and only the first range of a list is kept.
        var spec = value[6..].Split(',')[0].Trim();
        var dash = spec.IndexOf('-');
        if (dash < 0)
        {
            return null;
        }

        var first = spec[..dash].Trim();
        var last = spec[(dash + 1)..].Trim();

        if (first.Length == 0)
        {
            // A suffix: the last N bytes, for a container that keeps its index at the end.
            return long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var tail)
                ? new ByteRange(null, null, tail) : null;
        }

        // NumberStyles.None accepts digits only. A value too large for long fails to parse, so the
        // Range is dropped and the whole file is served rather than a 416.
        if (!long.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var start))
        {
            return null;
        }

        if (last.Length == 0)
        {
            return new ByteRange(start, null, null);
        }

        return long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var end)
            ? new ByteRange(start, end, null) : null;
    }

    /// <summary>
    /// The file's length: the listing's when it reported one, otherwise asked of the
    /// backer once and shared by every request for the file. -1 when it cannot be had.
    /// </summary>
    private async Task<long> SizeOf(Entry entry)
    {
        // A reported size of 0 is used as is; only a negative size means unknown.
        if (entry.File.Size >= 0)
        {
            return entry.File.Size;
        }

        var task = entry.Size;
        if (task is null)
        {
            // Task.Run detaches the lookup from the first request's flow. It is linked to the stop
            // and gone signals, so it ends with the file.
            var started = Task.Run(async () =>
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, entry.GoneToken);
                return await _fileSystems.Get(entry.Source)
                    .GetSizeAsync(entry.File, linked.Token).ConfigureAwait(false);
            });
            // Every caller awaits whichever lookup was stored first. A caller that loses this race
            // leaves its own lookup running, but its result is never used.
            task = Interlocked.CompareExchange(ref entry.Size, started, null) ?? started;
        }

        try
        {
            return await task;
        }
        catch (Exception) when (_stop.IsCancellationRequested || entry.GoneToken.IsCancellationRequested)
        {
            // A lookup ended by Unregister or Dispose surfaces as cancellation, so Serve ends
            // quietly rather than serving the file as if its size were unknown.
            throw new OperationCanceledException();
        }
        catch (Exception)
        {
            // A failed lookup is forgotten so the next request asks again.
            Interlocked.CompareExchange(ref entry.Size, null, task);
            return -1;
        }
    }

    private async Task<bool> RespondAsync(NetworkStream stream, Request request)
    {
        var token = TokenOf(request.Path);
        if (token is null || !_entries.TryGetValue(token, out var entry))
        {
            await WriteStatusAsync(stream, "404 Not Found").ConfigureAwait(false);
            return false;
        }

        var gone = entry.GoneToken;

        var size = await SizeOf(entry).ConfigureAwait(false);

        long start = 0;
        // For example, a size of 1000 gives bytes 0 to 999. A size of 0 gives an end of -1 and so
        // a length of 0, which skips the open.
        long? end = size < 0 ? null : size - 1;
        var partial = false;

        // A Range on a file of unknown size is ignored and the whole file is sent as a 200.
        if (size >= 0 && request.Range is { } range)
        {
            var resolved = Resolve(range, size);
            if (resolved is null)
            {
                var unsatisfiable = new StringBuilder();
                unsatisfiable.Append(CultureInfo.InvariantCulture,
                    $"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{size}\r\nContent-Length: 0\r\n\r\n");
                await WriteRawAsync(stream, unsatisfiable.ToString()).ConfigureAwait(false);
                // A 416 carries Content-Length 0, so the connection can stay open if the client
                // asked for that.
                return request.KeepAlive;
            }

            (start, end) = resolved.Value;
            partial = true;
        }

        // A length is what lets the client know where the body ends; without one it can
        // only wait for the connection to close, which leaves nothing to reuse. A file
        // whose size is not known is therefore never offered a kept-alive connection.
        long? length = end is null ? null : end - start + 1;

        Stream? body = null;
        if (request.Method is "GET")
        {
            // HEAD never opens the file, and neither does a zero-length body.
            if (length != 0)
            {
                // The open shares the entry's death signal, so closing this file's URL
                // aborts a connect or handshake still in flight and nothing reads the
                // file afterwards. Without it an abandoned open runs on to its own
                // timeout and holds a connection and a download slot on its backer while
                // the player has long moved to the next file.
                using var open = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, gone);
                try
                {
                    body = await _fileSystems.Get(entry.Source)
                        .OpenReadAsync(entry.File, start, open.Token).ConfigureAwait(false);
                }
                catch (Exception) when (open.IsCancellationRequested)
                {
                    // The reply is abandoned without a status and the connection closes.
                    return false;
                }
                catch (Exception exception)
                {
                    _log?.Invoke($"stream open {entry.Source.Type} {entry.File.Name}@{start}: {exception.Message}");
                    await WriteStatusAsync(stream, "503 Service Unavailable").ConfigureAwait(false);
                    return false;
                }
            }
        }

        var header = new StringBuilder();
        header.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
        // An unknown size advertises none, matching the ignored Range.
        header.Append("Accept-Ranges: ").Append(size < 0 ? "none" : "bytes").Append("\r\n");
        header.Append("Content-Type: ").Append(MimeOf(entry.File)).Append("\r\n");
        if (length is { } sent)
        {
            header.Append("Content-Length: ").Append(
                sent.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        }

        if (partial)
        {
            // For example, with a size of 1000 this is bytes 700-999/1000.
            header.Append(CultureInfo.InvariantCulture,
                $"Content-Range: bytes {start}-{end}/{size}\r\n");
        }

        var keepAlive = request.KeepAlive && length is not null;
        header.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
        header.Append("\r\n");

        if (body is null)
        {
            await WriteRawAsync(stream, header.ToString()).ConfigureAwait(false);
            return keepAlive;
        }

        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        // Unregister cancels a copy mid-file as well as the open.
        using var copy = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, gone);
        try
        {
            // The header is written inside the try, so the body is still disposed and the buffer
            // returned when this write fails.
            await WriteRawAsync(stream, header.ToString()).ConfigureAwait(false);

            // With no known length this copies until the backer's stream ends. The connection is
            // then closed, since keepAlive is false.
            var remaining = length ?? long.MaxValue;
            while (remaining > 0)
            {
                var read = await body.ReadAsync(buffer.AsMemory(0,
                    (int)Math.Min(BufferSize, remaining)), copy.Token).ConfigureAwait(false);

                if (read <= 0)
                {
                    break;
                }

                await stream.WriteAsync(buffer.AsMemory(0, read), copy.Token).ConfigureAwait(false);
                remaining -= read;
            }

            // Ending with bytes unsent would leave a player reading to a promised
            // Content-Length that never arrives and waiting on a TCP close that a
            // kept-alive connection will not send. Closing the connection is the honest
            // signal, where a hang looks like an endless buffer.
            if (remaining > 0 && length is not null)
            {
                return false;
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            await body.DisposeAsync().ConfigureAwait(false);
        }

        return keepAlive;
    }

    /// <summary>
    /// Resolves a byte range against the file size, per RFC 9110 §14: a range that starts
    /// past the end is the one unsatisfiable case, and the end is clamped to it. Anything
    /// else would try to open a file on the backer to tell a player it has no bytes there.
    /// </summary>
    private static (long Start, long End)? Resolve(ByteRange range, long size)
    {
        // An empty file has no byte any range can name.
        if (size == 0)
        {
            return null;
        }

        if (range.Suffix is { } suffix)
        {
            if (suffix <= 0)
            {
                return null;
            }

            // For example, a size of 1000 and bytes=-300 give 700-999. A suffix of 5000 is clamped
            // to the whole file, 0-999.
            return (Math.Max(0, size - suffix), size - 1);
        }

        var start = range.Start ?? 0;
        if (start >= size)
        {
            return null;
        }

        var end = range.End ?? size - 1;
        if (end < start)
        {
            return null;
        }

        // For example, a size of 1000 and bytes=900-2000 give 900-999.
        return (start, Math.Min(end, size - 1));
    }

    /// <summary>
    /// The Content-Type a media player demuxes on: the type the backer reported when it is
    /// a well-formed video or audio type, otherwise one from the file's extension.
    /// </summary>
    internal static string MimeOf(FileEntry file)
    {
        // Trim before either the shape check or the fallback reads MimeType: an adapter
        // storing `" video/mp4"` would otherwise fail the shape check and fall through to
        // the extension switch and a generic octet-stream, for a file it did know.
        var reported = file.MimeType?.Trim().ToLowerInvariant();

        // A playlist is not media, even when it is reported under a video or audio type.
        if (!string.IsNullOrEmpty(reported) && MimePattern().IsMatch(reported) &&
            (reported.StartsWith("video/", StringComparison.Ordinal) ||
             reported.StartsWith("audio/", StringComparison.Ordinal)) &&
            !IsPlaylist(reported))
        {
            return reported;
        }

        return file.Extension switch
        {
            "mp4" or "m4v" => "video/mp4",
            "mkv" => "video/x-matroska",
            "webm" => "video/webm",
            "avi" => "video/x-msvideo",
            "mov" => "video/quicktime",
            "wmv" or "asf" => "video/x-ms-asf",
            "flv" => "video/x-flv",
            "mpg" or "mpeg" or "vob" => "video/mpeg",
            "ts" or "m2ts" or "mts" or "tp" => "video/mp2t",
            "3gp" => "video/3gpp",
            "mp3" => "audio/mpeg",
            "flac" => "audio/flac",
            "m4a" or "aac" => "audio/mp4",
            "ogg" or "oga" or "opus" => "audio/ogg",
            "wav" => "audio/wav",
            "wma" => "audio/x-ms-wma",
            _ => "application/octet-stream",
        };
    }

    /// <summary>Whether a reported type is a playlist rather than what it contains.</summary>
    private static bool IsPlaylist(string mime) =>
        mime.Contains("mpegurl", StringComparison.Ordinal) ||
        mime.Contains("scpls", StringComparison.Ordinal) ||
        mime.Contains("xspf", StringComparison.Ordinal) ||
        mime.Contains("playlist", StringComparison.Ordinal) ||
        mime.Contains("dash+xml", StringComparison.Ordinal) ||
        mime.Contains("smil", StringComparison.Ordinal);

    /// <summary>
    /// This allows exactly one slash and no parameters, so a type with parameters such as ";
    /// codecs=" falls back to the extension.
    /// </summary>
    [GeneratedRegex("^[a-z0-9.+-]+/[a-z0-9.+-]+$")]
    private static partial Regex MimePattern();

    /// <summary>
    /// A status reply always closes the connection.
    /// </summary>
    private Task WriteStatusAsync(NetworkStream stream, string status) =>
        WriteRawAsync(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");

    /// <summary>
    /// Writes with a deadline. An unbounded write lets one client that stops reading hold
    /// a connection count until TCP gives up, which on a stalled link is minutes — enough
    /// to starve MaxConnections on its own.
    /// </summary>
    private async Task WriteRawAsync(NetworkStream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        deadline.CancelAfter(HeaderWriteTimeout);
        await stream.WriteAsync(bytes, deadline.Token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancel comes before Stop, so the accept that Stop interrupts is seen as a shutdown and
        // the loop breaks instead of retrying.
        _stop.Cancel();
        _listener.Stop();
        foreach (var token in _entries.Keys)
        {
            // Each entry is cancelled by whichever of this loop or Unregister removes it.
            if (_entries.TryRemove(token, out var entry))
            {
                entry.Gone.Cancel();
            }
        }
    }

    /// <summary>
    /// Either Suffix is set alone, or Start is set with an optional End.
    /// </summary>
    private sealed record ByteRange(long? Start, long? End, long? Suffix);

    private sealed record Request(
        string Method, string Path, string? Host, ByteRange? Range, bool KeepAlive);

    private sealed class Entry
    {
        public Entry(Source source, FileEntry file)
        {
            Source = source;
            File = file;
            GoneToken = Gone.Token;
        }

        public Source Source { get; }
        public FileEntry File { get; }

        /// <summary>
        /// Cancelled by Unregister to abort what is still reading this file. Requests hold
        /// the token alone, not the source.
        /// </summary>
        public CancellationTokenSource Gone { get; } = new();
        public CancellationToken GoneToken { get; }

        /// <summary>
        /// The file's length when the listing did not report one: asked of the backer
        /// once and shared by every request for the file, since a player asks again on
        /// every Range request.
        /// </summary>
        public Task<long>? Size;
    }
}
