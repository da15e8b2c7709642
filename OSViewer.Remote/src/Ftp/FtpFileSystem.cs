using FluentFTP;
using FluentFTP.Exceptions;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.Text;
using OSViewer.Remote.Internal;
using System.Text;

namespace OSViewer.Remote.Ftp;

/// <summary>
/// The FTP client. One control connection for browsing,
/// opened lazily; every open file gets its own connection — a data
/// transfer cannot be multiplexed on the control channel, and parallel opens
/// are the point of the per-file connections.
///
/// A source may name its encoding (`OSViewer.Core.Text.CharsetNames`, the
/// source-config `encoding` key), and then that is set on every connection.
/// Otherwise names are read as UTF-8, whatever encoding FluentFTP settled on
/// while connecting.
/// </summary>
public sealed partial class FtpFileSystem : IFileSystem
{
    private const int MaxEntriesPerListing = 50000;

    private readonly Source _source;
    private readonly SemaphoreSlim _browse = new(1, 1);

    private AsyncFtpClient? _browser;
    private bool _closed;

    public FtpFileSystem(Source source)
    {
        _source = source;
        var path = RemotePaths.Normalize(source.Path);
        var segments = RemotePaths.Segments(path);
        // The root takes the last path segment as its name, or the source's display name when the
        // path has no segments.
        Root = new FileEntry(segments.Count > 0 ? segments[^1] : source.DisplayName, path, true, -1, 0, null, false);
    }

    /// <summary>The chosen conversion scheme, if the source names one.</summary>
    internal static Encoding? EncodingOf(Source source)
    {
        // With no encoding key this is null, and connections fall back to UTF-8.
        var name = source.Extra("encoding");
        return name is null ? null : CharsetNames.Resolve(name);
    }

    public async Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry directory, CancellationToken ct = default)
    {
        // Serialized like an SMB tree: one control connection carries
        // only one exchange at a time.
        await _browse.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await WithReconnect(async () =>
            {
                var client = await BrowserAsync(ct).ConfigureAwait(false);
                var entries = new List<FileEntry>();
                await foreach (var item in client.GetListingEnumerable(directory.Path, FtpListOption.Auto, ct, ct).ConfigureAwait(false))
                {
                    // Checked per entry, so a long listing stops between items.
                    ct.ThrowIfCancellationRequested();
                    if (item is null)
                    {
                        continue;
                    }

                    var name = item.Name;
                    // Some listings give full paths as names; only the last segment is kept, e.g.
                    // "/pub/a.txt" becomes "a.txt".
                    var slash = name.LastIndexOf('/');
                    if (slash >= 0)
                    {
                        name = name[(slash + 1)..];
                    }

                    // Empty names and the self and parent entries are skipped.
                    if (name.Length == 0 || name == "." || name == "..")
                    {
                        continue;
                    }

                    var isLink = item.Type == FtpObjectType.Link;
                    // A link's target is not known from the listing, so a link whose name maps to
                    // no media kind is shown as a folder.
                    var isDirectory = item.Type == FtpObjectType.Directory
                                      || (isLink && MediaKinds.Of(name) == MediaKind.Other);

                    entries.Add(new FileEntry(
                        Name: name,
                        Path: RemotePaths.Join(directory.Path, name),
                        IsDirectory: isDirectory,
                        Size: isDirectory || isLink ? -1 : item.Size,
                        Modified: EpochTime.Millis(item.Modified),
                        MimeType: null,
                        Hidden: false));

                    // Listings past 50000 entries are cut off without any error, and the
                    // enumeration is stopped.
                    if (entries.Count >= MaxEntriesPerListing)
                    {
                        break;
                    }
                }

                return entries;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _browse.Release();
        }
    }

    public async Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default)
    {
        AsyncFtpClient client;
        try
        {
            client = await ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (Errors.IsCancellation(e, ct) is false)
        {
            throw Map(e);
        }

        try
        {
            var data = await client.OpenRead(file.Path, FtpDataType.Binary, offset, false, ct).ConfigureAwait(false);
            // The stream owns this client from here on; disposing it closes both.
            return new AbortingStream(data, client);
        }
        catch (Exception e)
        {
            // The data transfer failed, so the control connection is out of
            // step with the server: this one is not kept.
            Disconnect(client);
            // The client is already freed; a cancellation is rethrown as is, anything else is
            // mapped.
            if (Errors.IsCancellation(e, ct))
            {
                throw;
            }

            throw Map(e);
        }
    }

    public string StartPathOf(FileEntry directory) => directory.Path;

    public void Dispose()
    {
        // Set before the browser is dropped and without taking the lock, so a connect still in
        // flight sees it in BrowserAsync, and ConnectAsync refuses new ones.
        _closed = true;
        DropBrowser();
    }

    /// <summary>
    /// The browser connection, opened on first use and used with the lock
    /// held. One that has dropped is replaced.
    /// </summary>
    private async Task<AsyncFtpClient> BrowserAsync(CancellationToken ct)
    {
        var client = _browser;
        if (client is not null && client.IsConnected)
        {
            return client;
        }

        client = await ConnectAsync(ct).ConfigureAwait(false);
        _browser = client;
        if (_closed)
        {
            // Disposed while this was being assembled; it is not to outlive
            // the source.
            _browser = null;
            Disconnect(client);
            throw new SourceException(FailureReason.ConnectionLost, "Connection closed");
        }

        return client;
    }

    /// <summary>
    /// One control connection, connected and logged in, with the encoding
    /// the source names or else UTF-8.
    /// </summary>
    private async Task<AsyncFtpClient> ConnectAsync(CancellationToken ct)
    {
        if (_closed)
        {
            throw new SourceException(FailureReason.ConnectionLost, "Connection closed");
        }

        // A blank or whitespace-only user name logs in anonymously as "anonymous" with "guest@".
        var anonymous = string.IsNullOrWhiteSpace(_source.Username);
        var config = new FtpConfig
        {
            ConnectTimeout = TimeoutMs,
            ReadTimeout = TimeoutMs,
            DataConnectionConnectTimeout = TimeoutMs,
            DataConnectionReadTimeout = TimeoutMs,
            // Passive: active mode needs the server to reach back to this
            // machine, which neither NATs nor firewalls allow.
            DataConnectionType = FtpDataConnectionType.PASV,
            // No TLS.
            EncryptionMode = FtpEncryptionMode.None,
            RetryAttempts = 1
        };
        var client = new AsyncFtpClient(_source.Host.Trim(), anonymous ? "anonymous" : _source.Username,
            anonymous ? "guest@" : _source.Password, _source.EffectivePort, config);
        var encoding = EncodingOf(_source);
        if (encoding is not null)
        {
            // Set before connecting so the named encoding applies from login on.
            client.Encoding = encoding;
        }

        try
        {
            await client.Connect(ct).ConfigureAwait(false);
            if (encoding is null && !Equals(client.Encoding, Encoding.UTF8))
            {
                // No encoding chosen: names are read as UTF-8, whatever the
                // server announced.
                client.Encoding = new UTF8Encoding(false);
            }

            return client;
        }
        catch
        {
            // A client that failed to connect or log in is disposed before rethrowing, so no
            // socket is left open.
            Disconnect(client);
            throw;
        }
    }

    private static void Disconnect(AsyncFtpClient client)
    {
        try
        {
            // Errors from teardown are swallowed so they never hide the exception that caused it.
            client.Dispose();
        }
        catch
        {
            /* best-effort teardown */
        }
    }

    /// <summary>
    /// Runs the operation, repeating it once on a freshly opened connection
    /// when the connection is found to have gone away.
    /// </summary>
    private async Task<T> WithReconnect<T>(Func<Task<T>> block, CancellationToken ct)
    {
        try
        {
            return await block().ConfigureAwait(false);
        }
        catch (Exception e) when (e is SourceException || Errors.IsCancellation(e, ct))
        {
            // Source errors and cancellations pass through unmapped and unretried. A cancelled
            // exchange also drops the browser, so the next listing starts on a fresh connection.
            if (e is OperationCanceledException)
            {
                DropBrowser();
            }

            throw;
        }
        catch (Exception e)
        {
            // Dropped before deciding, so neither the mapped failure nor the retry leaves a stale
            // browser behind; the retry's BrowserAsync opens a new one.
            DropBrowser();
            // Only a lost connection earns a retry. FtpCommandException is a server reply, so that
            // connection still works and the error is mapped without repeating.
            if (Errors.IsConnectionLoss(e, x => x is FtpException && x is not FtpCommandException) is false)
            {
                throw Map(e);
            }

            try
            {
                // Exactly one retry: a second failure is mapped and thrown, never repeated.
                return await block().ConfigureAwait(false);
            }
            catch (Exception again) when (again is SourceException || Errors.IsCancellation(again, ct))
            {
                throw;
            }
            catch (Exception again)
            {
                DropBrowser();
                throw Map(again);
            }
        }
    }

    private void DropBrowser()
    {
        var client = _browser;
        _browser = null;
        if (client is not null)
        {
            Disconnect(client);
        }
    }

    // --------------------------------------------------------------- errors ---

    internal static SourceException Map(Exception e)
    {
        if (e is SourceException ours)
        {
            return ours;
        }

        // The inner chain is walked so a FluentFTP exception wrapped in another is still
        // recognised; the outer exception is kept as the cause.
        for (var current = e; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case FtpAuthenticationException:
                    return new SourceException(FailureReason.AuthenticationFailed, current.Message, e);
                case FtpCommandException command:
                    return new SourceException(ReasonOf(command.CompletionCode), command.Message, e);
                case FtpMissingObjectException:
                    return new SourceException(FailureReason.NotFound, current.Message, e);
            }
        }

        return Errors.ToSourceException(e);
    }

    /// <summary>
    /// A failing command's reason, read from its reply code:
    /// 550 is "file not found", 530 "not logged in", 421 "service not
    /// available to you" — everything else is a failure like any other.
    /// </summary>
    internal static FailureReason ReasonOf(string? code) => code switch
    {
        "550" => FailureReason.NotFound,
        "530" or "532" => FailureReason.AuthenticationFailed,
        "421" => FailureReason.ConnectionLost,
        _ => FailureReason.Unknown
    };

    /// <summary>
    /// A data transfer whose handle is gone with it: disposing the
    /// stream closes the data connection rather than draining it over the
    /// network, and the control connection with it.
    /// </summary>
    private sealed class AbortingStream(Stream data, AsyncFtpClient client) : ReadOnlyStream
    {
        public override int Read(byte[] buffer, int offset, int count) => data.Read(buffer, offset, count);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            data.ReadAsync(buffer, offset, count, ct);

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            data.ReadAsync(buffer, ct);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The control connection goes first; the data stream is disposed after it, and an
                // error from that is ignored.
                Disconnect(client);
                try
                {
                    data.Dispose();
                }
                catch
                {
                    /* the transfer may already be over */
                }
            }

            base.Dispose(disposing);
        }
    }
}
