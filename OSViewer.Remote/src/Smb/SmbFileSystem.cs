namespace OSViewer.Remote.Smb;

using System.Net;
using System.Net.Sockets;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Remote.Internal;
using SMBLibrary;
using SMBLibrary.Client;
using Stream = System.IO.Stream;

/// <summary>
/// SMB2 over port 445. SMB1 is left out deliberately: modern servers speak
/// only SMB2 and it is the version with the well-known remote exploits, so the
/// connection refuses to negotiate it rather than choosing it for compatibility.
/// </summary>
public sealed partial class SmbFileSystem : IFileSystem
{
    // What one wire round trip moves at most: the client's own default, a megabyte.
    internal const int MaxChunk = 1 << 20;
    /// <summary>
    /// The timeout applies to each request on a session, and a lapse leaves that session's
    /// connection unusable.
    /// </summary>
    const int ResponseTimeoutMs = 30000;
    readonly Source _source;
    volatile bool _closed;
    readonly Lane _browse = new();
    readonly Lane _stream = new();

    public SmbFileSystem(Source source)
    {
        _source = source;
        var path = RemotePaths.Normalize(source.Path);
        // The source's path is the root, named after its last segment, or
        // after the source itself where it has none.
        var segments = RemotePaths.Segments(path);
        // A path of share and docs is named "docs", and the bare root takes the source's display
        // name.
        Root = new FileEntry(segments.Count > 0 ? segments[^1] : source.DisplayName, path,
                             IsDirectory: true, Size: -1, Modified: 0);
    }

    /// <summary>
    /// The entry the source's path stands for.
    /// </summary>
    public FileEntry Root { get; }

    public Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry directory, CancellationToken ct = default)
        => Task.Run(() => WithReconnect(_browse, () => List(directory, ct)), ct);

    private IReadOnlyList<FileEntry> List(FileEntry directory, CancellationToken ct)
    {
        var segments = RemotePaths.Segments(directory.Path);
        // With no segments the server itself is listed, and its children are its shares.
        if (segments.Count == 0) return Shares();
        lock (_browse.Io)
        {
            ct.ThrowIfCancellationRequested();
            var share = Share(_browse, segments[0]);
            var status = share.CreateFile(out var handle, out _, SmbPath(segments),
                AccessMask.GENERIC_READ, FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null);
            Check(_browse, status, directory.Path);
            try
            {
                status = share.QueryDirectory(out var infos, handle, "*", FileInformationClass.FileDirectoryInformation);
                // Some servers have nothing and report it as an error rather than an empty list.
                if (status != NTStatus.STATUS_NO_MORE_FILES) Check(_browse, status, directory.Path);
                var results = new List<FileEntry>();
                foreach (var information in infos ?? new List<QueryDirectoryFileInformation>())
                {
                    ct.ThrowIfCancellationRequested();
                    if (information is not FileDirectoryInformation entry || entry.FileName is "." or "..") continue;
                    var isDirectory = (entry.FileAttributes & FileAttributes.Directory) != 0;
                    var hidden = (entry.FileAttributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
                    results.Add(new FileEntry(
                        entry.FileName,
                        RemotePaths.Join(directory.Path, entry.FileName),
                        isDirectory,
                        isDirectory ? -1 : entry.EndOfFile,
                        EpochTime.Millis(entry.LastWriteTime),
                        Hidden: hidden));
                    // A listing is capped at 50,000 entries, and anything past that is left out
                    // without an error.
                    if (results.Count >= 50000) break;
                }
                return results;
            }
            finally
            {
                // The directory handle closes even when the listing throws, so failures leave no
                // handles open on the lane.
                share.CloseFile(handle);
            }
        }
    }

    private IReadOnlyList<FileEntry> Shares()
    {
        List<string> shares;
        NTStatus status;
        // Enumerating shares goes over the session, so it is under the same
        // lock as any other use of it.
        lock (_browse.Io)
        {
            var client = Session(_browse);
            try
            {
                shares = client.ListShares(out status);
            }
            catch (Exception e) when (!Errors.IsConnectionLoss(e))
            {
                throw new SourceException(FailureReason.Protocol, null, e);
            }
            // A failed enumeration on a dropped connection is reported as a lost connection, not
            // as a protocol error.
            if (!client.IsConnected) throw new ConnectionLostException();
        }
        if (status != NTStatus.STATUS_SUCCESS || shares is null)
        {
            throw new SourceException(FailureReason.Protocol, status.ToString());
        }
        return shares
            .Where(name => !name.EndsWith('$')) // hidden administrative shares
            .Select(name => new FileEntry(name, "/" + name, IsDirectory: true, Size: -1, Modified: 0))
            .ToList();
    }

    public Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default)
        => Task.Run(() => WithReconnect(_stream, () =>
        {
            var segments = RemotePaths.Segments(file.Path);
            // A file needs a share and at least one name inside it, so fewer segments cannot name
            // one.
            if (segments.Count < 2) throw new SourceException(FailureReason.NotFound, file.Path);
            lock (_stream.Io)
            {
                ct.ThrowIfCancellationRequested();
                var share = Share(_stream, segments[0]);
                // This handle is not closed here. From here on the stream owns it and closes it
                // when it is disposed. The share flags let others write or delete the file while
                // it is read.
                var status = share.CreateFile(out var handle, out _, SmbPath(segments),
                    AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE, FileAttributes.Normal,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                    CreateDisposition.FILE_OPEN,
                    CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
                Check(_stream, status, file.Path);
                // The listing already had the size; another round trip is saved.
                var size = file.Size >= 0 ? file.Size : SizeOf(share, handle);
                // The chunk is the server's maximum read size clamped to between 64 KiB and 1 MiB.
                // A maximum of 8,388,608 gives 1,048,576, a maximum of 32,768 gives 65,536, and
                // with no client the chunk is 1 MiB.
                var chunk = (int)Math.Min(MaxChunk, Math.Max(65536, _stream.Client?.MaxReadSize ?? MaxChunk));
                // The generation is taken under the same lock as the open, so the stream is tied
                // to the session its handle came from.
                return (Stream)new SmbFileStream(this, share, handle, _stream.Generation, offset, size, chunk);
            }
        }), ct);

    public Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default)
    {
        if (file.Size >= 0) return Task.FromResult(file.Size);
        return Task.Run(() => WithReconnect(_browse, () =>
        {
            var segments = RemotePaths.Segments(file.Path);
            // A share or the root has no file size, and -1 marks it unknown.
            if (segments.Count < 2) return -1L;
            lock (_browse.Io)
            {
                var share = Share(_browse, segments[0]);
                var status = share.CreateFile(out var handle, out _, SmbPath(segments),
                    AccessMask.GENERIC_READ, FileAttributes.Normal,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                    CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, null);
                Check(_browse, status, file.Path);
                try { return SizeOf(share, handle); }
                finally { share.CloseFile(handle); }
            }
        }), ct);
    }

    private static long SizeOf(ISMBFileStore store, object handle)
    {
        if (store.GetFileInformation(out var info, handle, FileInformationClass.FileStandardInformation) == NTStatus.STATUS_SUCCESS
            && info is FileStandardInformation standard)
        {
            return standard.EndOfFile;
        }
        return -1;
    }

    public string StartPathOf(FileEntry directory) => directory.Path;

    public void Dispose()
    {
        _closed = true;
        // Setting the closed flag before the locks makes reads, closes and new sessions refuse
        // work. Each reset waits for that lane's request in flight.
        lock (_browse.Io) Reset(_browse);
        lock (_stream.Io) Reset(_stream);
    }

    /// <summary>
    /// One read at an offset, under the lane's lock and its generation: a chunk
    /// whose session went and came back in between comes back as error, and the
    /// body behind it ends with that error rather than with another session's bytes.
    /// </summary>
    internal (byte[] Data, int Length) ReadChunk(ISMBFileStore store, object handle,
                                                 long generation, long offset, int length)
    {
        NTStatus status;
        byte[]? data;
        lock (_stream.Io)
        {
            if (_closed) throw new IOException("Connection closed");
            // Both checks sit under the lock with the read, so no reset can come between them and
            // the read.
            if (_stream.Generation != generation) throw new IOException("SMB connection was reset");
            status = store.ReadFile(out data, handle, offset, length);
        }
        // End of file comes back as an empty chunk rather than an error, and the stream ends on
        // it.
        if (status == NTStatus.STATUS_END_OF_FILE) return ([], 0);
        if (status != NTStatus.STATUS_SUCCESS)
        {
            throw new IOException($"SMB read failed: {status}", Map(status));
        }
        // A server may return what it holds rather than what was asked of it.
        return data is null ? (Array.Empty<byte>(), 0) : (data, Math.Min(data.Length, length));
    }

    /// <summary>
    /// The body is over: the handle goes before anything else queues behind the
    /// body, rather than when its connection gets around to reaping it.
    /// </summary>
    internal void CloseHandle(ISMBFileStore store, object handle, long generation)
    {
        lock (_stream.Io)
        {
            // After a reset the handle's id means nothing to the new session, so it is not sent
            // there.
            if (_closed || _stream.Generation != generation) return;
            try { store.CloseFile(handle); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// SMB share paths are backslash separated and do not include the share name
    /// itself, which is already the first segment.
    /// </summary>
    static string SmbPath(IReadOnlyList<string> segments)
        => string.Join('\\', segments.Skip(1));

    private SMB2Client Session(Lane lane)
    {
        if (lane.Client is { IsConnected: true } alive) return alive;
        if (_closed) throw new SourceException(FailureReason.ConnectionLost, "Connection closed"); // not an IOException: no reconnect past Dispose
        // The reset comes first, so the generation advances and bodies opened on the old session
        // fail from their next chunk on.
        Reset(lane);
        var client = new SMB2Client(ResponseTimeoutMs);
        try
        {
            if (!Connect(client))
            {
                throw new SourceException(FailureReason.ConnectionLost, $"Cannot connect to {_source.Host}");
            }
            NTStatus status;
            if (string.IsNullOrWhiteSpace(_source.Username))
            {
                // A guest login is tried first and an anonymous one second, and only the second
                // attempt's status is checked.
                status = client.Login(string.Empty, "Guest", string.Empty);
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    status = client.Login(string.Empty, string.Empty, string.Empty);
                }
            }
            else
            {
                status = client.Login(_source.Extra("domain") ?? string.Empty, _source.Username, _source.Password);
            }
            // The lane's client is null here after the reset, so a failed login maps by its
            // status, for example to an authentication failure.
            Check(lane, status);
        }
        catch (Exception)
        {
            // A client that connected but failed to log in is disconnected before the error goes
            // on.
            try { client.Disconnect(); }
            catch (Exception) { }
            throw;
        }
        // The lane takes the client only after a successful login, so it never holds one that is
        // half set up.
        lane.Client = client;
        return client;
    }

    private bool Connect(SMB2Client client)
    {
        var port = _source.EffectivePort;
        if (port == SMB2Client.DirectTCPPort)
        {
            return client.Connect(_source.Host.Trim(), SMBTransportType.DirectTCPTransport);
        }
        // Any other port: the client's public Connect takes none, so its
        // non-public overload that does is looked up and called with the
        // direct transport.
        var connect = typeof(SMB2Client).GetMethod("Connect",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            [typeof(IPAddress), typeof(SMBTransportType), typeof(int)]);
        if (connect is null)
        {
            throw new SourceException(FailureReason.Unsupported,
                $"SMB port {port} is not supported");
        }
        var address = ResolveAddress(_source.Host.Trim());
        try
        {
            return (bool)connect.Invoke(client, [address, SMBTransportType.DirectTCPTransport, port])!;
        }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException is not null)
        {
            // The inner exception is thrown so callers see the socket or timeout error itself
            // rather than the reflection wrapper.
            throw e.InnerException;
        }
    }

    /// <summary>
    /// The non-public call wants an address, where the public one resolves the
    /// host itself. Literal addresses parse as they are; a name is looked up,
    /// and an IPv4 address is preferred over any other.
    /// </summary>
    private static IPAddress ResolveAddress(string host)
    {
        // Brackets are trimmed so that "[::1]" parses as an IPv6 literal.
        if (IPAddress.TryParse(host.Trim('[', ']'), out var literal)) return literal;
        var candidates = Dns.GetHostAddresses(host);
        return candidates.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? candidates.FirstOrDefault()
            ?? throw new SourceException(FailureReason.ConnectionLost, host);
    }

    private ISMBFileStore Share(Lane lane, string name)
    {
        var client = Session(lane);
        // Share stores are kept per lane by name, case-insensitively, until the next reset.
        if (lane.Shares.TryGetValue(name, out var existing)) return existing;
        var store = client.TreeConnect(name, out var status);
        if (status != NTStatus.STATUS_SUCCESS || store is null)
        {
            // A tree connect refused by a connection that has since dropped counts as a lost
            // connection, not as a missing share.
            if (!client.IsConnected) throw new ConnectionLostException();
            throw Map(status, "/" + name);
        }
        lane.Shares[name] = store;
        return store;
    }

    /// <summary>Drops the stream lane's session for a new one; see <see cref="Reset"/>.</summary>
    internal void ResetStreamLane()
    {
        lock (_stream.Io) Reset(_stream);
    }

    /// <summary>
    /// The stream lane's current session generation: advances on every reset,
    /// so a body opened under one reads as reset from the first chunk on.
    /// </summary>
    internal long StreamGeneration { get { lock (_stream.Io) return _stream.Generation; } }

    /// <summary>
    /// Runs an operation on the stream lane, reconnecting where its session
    /// went dead.
    /// </summary>
    internal T WithStreamReconnect<T>(Func<T> block) => WithReconnect(_stream, block);

    /// <summary>
    /// A fresh session starts share names and file ids over, so every share
    /// handle still held from the old one is dead along with it.
    /// Abandoning the client itself matters just as much. An SMB2Client's
    /// receive loop reads whatever arrives next as a reply and completes
    /// whichever request is waiting on it, and a connection that timed out is
    /// simply gone from its side, with the server free to send the late
    /// replies. The next session would then take its requests for a previous
    /// one's answers.
    /// </summary>
    private static void Reset(Lane lane)
    {
        // The generation advances before anything is torn down, and it does so even when the lane
        // holds no client.
        lane.Generation++;
        foreach (var store in lane.Shares.Values)
        {
            try { store.Disconnect(); }
            catch (Exception) { }
        }
        lane.Shares.Clear();
        var client = lane.Client;
        lane.Client = null;
        if (client is null) return;
        try
        {
            // Logoff and disconnect are sent only on a connection still up, and their failures are
            // ignored.
            if (client.IsConnected)
            {
                client.Logoff();
                client.Disconnect();
            }
        }
        catch (Exception) { }
    }

    private static void Check(Lane lane, NTStatus status, string? path = null)
    {
        if (status == NTStatus.STATUS_SUCCESS) return;
        var client = lane.Client;
        // A malformed response counts as a lost session, just like a disconnected client.
        if ((client is not null && !client.IsConnected) || status == NTStatus.STATUS_INVALID_SMB)
        {
            throw new ConnectionLostException();
        }
        throw Map(status, path);
    }

    /// <summary>
    /// Whether an error came from a session that is no longer there, for the
    /// caller to tell on to the connection, rather than an answer about what
    /// was asked. Both cases appear as errors, and without this a dead
    /// connection reconnects again for every folder somebody clicks.
    /// </summary>
    internal static bool IsDead(Exception error, bool clientConnected)
    {
        return error is ConnectionLostException
            || (Errors.IsConnectionLoss(error) || Errors.IsTimeout(error)) && !clientConnected;
    }

    internal static SourceException Map(NTStatus status, string? path = null)
    {
        var reason = status switch
        {
            NTStatus.STATUS_WRONG_PASSWORD or
            NTStatus.STATUS_LOGON_FAILURE or
            NTStatus.STATUS_ACCOUNT_RESTRICTION or
            NTStatus.STATUS_INVALID_LOGON_HOURS or
            NTStatus.STATUS_PASSWORD_EXPIRED or
            NTStatus.STATUS_ACCOUNT_DISABLED or
            NTStatus.STATUS_LOGON_TYPE_NOT_GRANTED or
            NTStatus.STATUS_ACCOUNT_EXPIRED or
            NTStatus.STATUS_PASSWORD_MUST_CHANGE or
            NTStatus.STATUS_ACCOUNT_LOCKED_OUT => FailureReason.AuthenticationFailed,
            NTStatus.STATUS_ACCESS_DENIED => FailureReason.AccessDenied,
            NTStatus.STATUS_NO_SUCH_FILE or
            NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or
            NTStatus.STATUS_OBJECT_PATH_NOT_FOUND or
            NTStatus.STATUS_BAD_NETWORK_NAME or
            NTStatus.STATUS_NOT_FOUND => FailureReason.NotFound,
            NTStatus.STATUS_NOT_SUPPORTED => FailureReason.Unsupported,
            _ => FailureReason.Unknown,
        };
        // The message carries the status, with the path appended when there is one.
        return new SourceException(reason, path is null ? status.ToString() : $"{status}: {path}");
    }

    internal sealed class ConnectionLostException() : IOException("SMB connection lost");

    /// <summary>
    /// One lane's session, its shares and the generation that both belong to.
    /// Browsing and the stream lane keep their own: browsing is one request
    /// at a time, while the connection may keep several bodies in flight, and
    /// a browse that ended with the connection's session would be torn away
    /// by a stream body that timed out, and the other way around.
    /// </summary>
    private sealed class Lane
    {
        public SMB2Client? Client;
        public long Generation;
        public readonly object Io = new();
        public readonly Dictionary<string, ISMBFileStore> Shares = new(StringComparer.OrdinalIgnoreCase);
    }
}
