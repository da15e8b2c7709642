using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using OSViewer.Core.Domain;
using OSViewer.Core.Net;
using OSViewer.Core.Ports;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.WebDav;

/// <summary>
/// WebDAV is HTTP with extra verbs: read is a plain GET (Range included, so a resume is a range
/// request), listing is PROPFIND with Depth: 1, and size is whatever HEAD reports.
/// <para>
/// Credentials over plain HTTP are sent only to home-network servers; going further means HTTPS.
/// </para>
/// </summary>
public sealed class WebDavFileSystem : IFileSystem, IDisposable
{
    // allprop comes back with every property the server has, which a small NAS fills with
    // Windows ACLs and attributes nobody uses.
    private const string PropfindBody =
        """
        <?xml version="1.0" encoding="utf-8"?>
        <d:propfind xmlns:d="DAV:"><d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/><d:getcontenttype/></d:prop></d:propfind>
        """;

    private static readonly HttpMethod Propfind = new("PROPFIND");
    internal static readonly TimeSpan PropfindBodyTimeout = TimeSpan.FromSeconds(60);

    // Redirects are followed by hand, because the follow has to go through the same guards as
    // everything else: the pinned TLS callback, the LAN check for the new address, and the
    // credentials — which are deliberately not sent to a different server.
    private const int MaxRedirects = 5;

    // A directory with 50 000 entries is ~25 MB of XML; the cap keeps a stalling or absurd
    // server from holding open-ended memory.
    internal const long MaxPropfindBytes = 32L << 20; // 32 MiB

    private readonly Source _source;
    private readonly Action<Source, string>? _onCertificateSeen;
    private readonly PinnedTls? _tls;
    private readonly HttpAuth _auth;
    private readonly SocketsHttpHandler _handler;
    private readonly HttpClient _http;
    private readonly Uri? _server;
    private readonly string _basePath;

    // Updated by the TLS callback from whatever thread the handshake runs on, hence volatile.
    private volatile string? _seenCertificate;

    public WebDavFileSystem(Source source, Action<Source, string>? onCertificateSeen = null)
    {
        _source = source;
        _onCertificateSeen = onCertificateSeen;
        // Seeded with the saved fingerprint so a certificate already recorded does not raise
        // onCertificateSeen again.
        _seenCertificate = source.Extra("certSeen");
        _auth = new HttpAuth(source.Username, source.Password);

        // A full URL is accepted as well as host[:port], so pasting what the browser address bar
        // showed is not held against anyone.
        var text = source.Host.Trim();
        var looksLikeUrl = text.Contains("://", StringComparison.Ordinal);
        var parsed = Uri.TryCreate(looksLikeUrl ? text : "http://" + text, UriKind.Absolute, out var uri) &&
                     uri.Scheme is "http" or "https" && uri.Host.Length > 0;
        var scheme = source.Secure ? "https" : looksLikeUrl && parsed ? uri!.Scheme : "http";

        // The address's own port stands unless the dialog sets one: a saved favorite keeps the
        // server it points at, which is the point of a favorite.
        int? urlPort = parsed && !uri!.IsDefaultPort ? uri.Port : null;
        // The dialog's port wins, then the address's own port, then 443 or 80 by scheme:
        // "nas:8443" with no dialog port gives 8443.
        var port = source.Port > 0 ? source.Port : urlPort ?? (scheme == "https" ? 443 : 80);
        // An unusable address is not refused here; Server throws the first time it is used.
        _server = parsed ? new UriBuilder(scheme, uri!.Host, port).Uri : null;

        // What follows the server in the address is the path to serve; a path on its own
        // ("/music") is joined beneath it.
        var urlPath = parsed
            ? string.Join('/', uri!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString))
            : "";
        _basePath = RemotePaths.Normalize(urlPath);
        var rootPath = RemotePaths.Normalize(urlPath + "/" + source.Path);
        var segments = RemotePaths.Segments(rootPath);
        Root = new FileEntry(segments.Count > 0 ? segments[^1] : source.DisplayName,
                             rootPath, IsDirectory: true, Size: -1);

        _tls = new PinnedTls(source.Extra("certPin"), RememberCertificate);

        // An out-of-the-box NAS serves WebDAV over plain HTTP, so an http:// address is accepted —
        // but credentials over it go only where the connect callback below finds a home-network
        // address.
        var credentialsOverHttp = scheme == "http" && _auth.HasCredentials;
        _handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
            AllowAutoRedirect = false,
            UseCookies = false,
            // A proxy in the environment would otherwise receive credentials for the home LAN.
            UseProxy = !credentialsOverHttp,
            // Off, so what ReadAsStreamAsync hands over is the body's own bytes, counted by the
            // limits below.
            AutomaticDecompression = DecompressionMethods.None,
        };
        _handler.SslOptions.RemoteCertificateValidationCallback =
            (_, certificate, _, errors) => _tls.Validate(certificate, errors);
        if (credentialsOverHttp) _handler.ConnectCallback = GuardedConnectAsync;
        // The handler is disposed with the client, so Dispose releases both.
        _http = new HttpClient(_handler, disposeHandler: true)
        {
            // The whole request, bodies included, has to finish inside this.
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public FileEntry Root { get; }

    private Uri Server => _server ?? throw new SourceException(FailureReason.Unknown,
        $"Invalid address: {_source.Host}");

    public Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry directory, CancellationToken ct = default)
        => ListAsync(directory, PropfindBodyTimeout, ct);

    // Internal seam: the header timeout is the 30 s above, and the body timeout has to be
    // overridable so its firing path can actually be tested.
    internal async Task<IReadOnlyList<FileEntry>> ListAsync(
        FileEntry directory, TimeSpan bodyTimeout, CancellationToken ct)
    {
        var server = Server;
        using var response = await SendAsync(UrlOf(directory.Path, trailingSlash: true),
            url => new HttpRequestMessage(Propfind, url)
            {
                Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml"),
                Headers = { { "Depth", "1" } },
            }, ct).ConfigureAwait(false);

        // PROPFIND answers 207 Multi-Status, which counts as success here.
        if (!response.IsSuccessStatusCode) throw HttpError(response.StatusCode);

        // A declared length over the cap is refused before reading; the LimitedStream below
        // enforces the same cap when the server sends no Content-Length.
        if (response.Content.Headers.ContentLength is > MaxPropfindBytes)
        {
            throw new SourceException(FailureReason.Protocol, cause: new ResponseTooLargeException(MaxPropfindBytes));
        }

        // Reading the body stops when the caller cancels or the body timeout fires; disposing
        // the response breaks off a stalled read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(bodyTimeout);
        var abort = timeout.Token.Register(response.Dispose);
        try
        {
            var selfPath = RemotePaths.Normalize(directory.Path);
            var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);

            await using var body = new LimitedStream(stream, MaxPropfindBytes);
            // One more than the list cap, because the collection itself is among the responses: 50
            // 000 children plus itself makes 50 001.
            var items = await PropfindParser.ParseAsync(body, limit: 50_001, timeout.Token)
                .ConfigureAwait(false);
            var list = new List<FileEntry>(items.Count);
            foreach (var item in items)
            {
                // Only the path of the href is kept, so an absolute href naming another host still
                // maps onto this server's paths.
                if (!Uri.TryCreate(server, item.Href, out var entry)) continue;
                var segments = entry.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToList();
                // An href of "/" has no segments and cannot be an entry.
                if (segments.Count == 0) continue;
                var path = "/" + string.Join('/', segments);

                // The first response is the collection itself.
                if (path == selfPath) continue;

                list.Add(new FileEntry(segments[^1], path, item.IsCollection,
                    Size: item.IsCollection ? -1 : item.Size, Modified: item.Modified,
                    MimeType: MimeTypes.Sanitize(item.ContentType)));
                if (list.Count >= 50_000) break;
            }
            return list;
        }
        catch (Exception exception) when (timeout.IsCancellationRequested)
        {
            // When the caller cancelled, its cancellation wins over the Timeout reason.
            ct.ThrowIfCancellationRequested();
            throw new SourceException(FailureReason.Timeout, "PROPFIND body timed out", exception);
        }
        catch (Exception exception) when (exception is
            XmlException or ResponseTooLargeException or InvalidOperationException)
        {
            throw new SourceException(FailureReason.Protocol, cause: exception);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            throw Errors.ToSourceException(exception);
        }
        finally
        {
            await abort.DisposeAsync();
        }
    }

    public async Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default)
    {
        // A range past the end is 416; asking for it is a resume that already finished, not an
        // error.
        var response = await SendAsync(UrlOf(file.Path, trailingSlash: false), url =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }
            return request;
        }, ct).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            response.Dispose();
            // The 416 response is already disposed; an empty read-only stream tells the caller
            // that nothing is left.
            return new MemoryStream([], writable: false);
        }
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw HttpError(response.StatusCode);
        }

        try
        {
            var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

            // A server that ignores Range answers 200 with the whole file, so the bytes before
            // the offset are skipped here.
            if (offset > 0 && response.StatusCode == HttpStatusCode.OK)
            {
                await StreamSkipping.SkipAsync(stream, offset, ct).ConfigureAwait(false);
            }
            // The response stays open because the body is read later; its disposal is handed to
            // the returned stream.
            return new ClosingStream(stream, response.Dispose);
        }
        catch (Exception exception)
        {
            response.Dispose();
            if (Errors.IsCancellation(exception, ct)) throw;
            throw Errors.ToSourceException(exception);
        }
    }

    public async Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default)
    {
        // A size known from the listing saves a HEAD request.
        if (file.Size >= 0) return file.Size;

        using var response = await SendAsync(UrlOf(file.Path, trailingSlash: false),
            url => new HttpRequestMessage(HttpMethod.Head, url), ct).ConfigureAwait(false);
        // A failed HEAD or a missing Content-Length gives -1 (unknown), not an exception.
        return response.IsSuccessStatusCode
            ? response.Content.Headers.ContentLength ?? -1
            : -1;
    }

    public string StartPathOf(FileEntry directory)
    {
        var path = OSViewer.Remote.Internal.RemotePaths.Normalize(directory.Path);

        // Paths are given relative to the server path the address carried; with none, the path
        // stands as it is.
        if (_basePath == "/") return path;
        // Examples with base "/dav": "/dav" gives "", "/dav/music" gives "/music", "/davx" and
        // "/other" are returned unchanged.
        if (path == _basePath) return "";
        if (!path.StartsWith(_basePath + "/", StringComparison.Ordinal)) return path;
        return path[_basePath.Length..];
    }

    public void Dispose() => _http.Dispose();

    internal Uri UrlOf(string path, bool trailingSlash)
    {
        var server = Server;
        var builder = new StringBuilder(server.GetLeftPart(UriPartial.Authority));
        foreach (var segment in RemotePaths.Segments(path))
        {
            // Each segment is escaped on its own, so a space or '#' in a name cannot change the
            // URL's structure.
            builder.Append('/').Append(Uri.EscapeDataString(segment));
        }
        if (trailingSlash || builder.Length == server.GetLeftPart(UriPartial.Authority).Length)
        {
            builder.Append('/');
        }
        return new Uri(builder.ToString());
    }

    private async Task<HttpResponseMessage> SendAsync(
        Uri url, Func<Uri, HttpRequestMessage> build, CancellationToken ct)
    {
        var authRetried = false;
        var redirects = 0;
        HttpResponseMessage response;
        while (true)
        {
            // The request is rebuilt on every pass because a request message can be sent only
            // once; the using disposes each one before the next.
            using var request = build(url);
            // Computed per pass because a Digest header depends on the method and the URL, both of
            // which a redirect can change.
            var authorization = _auth.HeaderFor(request.Method, url);
            request.Headers.Authorization = authorization;

            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (!Errors.IsCancellation(exception, ct))
            {
                throw _tls.Untrusted(exception) ?? Errors.ToSourceException(exception);
            }

            // One retry, ever. Asking again with a nonce that was not refused would multiply the
            // requests that carry the user's credentials.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !authRetried &&
                _auth.Accept(response, authorization?.Scheme == "Digest"))
            {
                // A second 401 is not retried; it goes back to the caller, where HttpError turns
                // it into AuthenticationFailed.
                authRetried = true;
                response.Dispose();
                continue;
            }

            // 301/302/303/307/308 are followed here rather than by the client, so the follow
            // passes through the guards and stays on the same server.
            var code = (int)response.StatusCode;
            // A redirect that is not followed (too many hops, no Location, or another server) is
            // returned as it stands; being a 3xx, callers treat it as a failure, and HttpError
            // maps it to Protocol.
            if (code is not (301 or 302 or 303 or 307 or 308) || response.Headers.Location is not { } next
                || redirects >= MaxRedirects)
            {
                break;
            }

            // A relative Location is resolved against the URL that produced it, not the first one
            // asked for.
            var target = next.IsAbsoluteUri ? next : new Uri(url, next);
            if (!IsSameServer(url, target)) break;

            redirects++;
            response.Dispose();
            url = target;
        }
        return response;
    }

    /// <summary>
    /// Same host, and either the same port or the standard https counterpart of the http one.
    /// Anything else is a server we were not asked for, and the credentials that would be sent
    /// to it are not handed over.
    /// </summary>
    internal static bool IsSameServer(Uri from, Uri to)
    {
        if (!string.Equals(from.Host, to.Host, StringComparison.OrdinalIgnoreCase)) return false;
        if (from.Scheme == to.Scheme) return from.Port == to.Port;
        return from.Scheme == Uri.UriSchemeHttp && to.Scheme == Uri.UriSchemeHttps &&
               (to.Port == 443 || to.Port == from.Port);
    }

    private void RememberCertificate(string fingerprint)
    {
        // Reports only a change, not every handshake.
        if (fingerprint == _seenCertificate) return;
        _seenCertificate = fingerprint;
        _onCertificateSeen?.Invoke(_source, fingerprint);
    }

    /// <summary>
    /// Plain HTTP only: the address actually connected to must be on the home network, whatever
    /// the name resolved to. The connected socket's stream is what higher layers see.
    /// </summary>
    private static async ValueTask<Stream> GuardedConnectAsync(
        SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
            // A redirect to https on the same host goes through this handler too; TLS and the pin
            // cover it, so the LAN check is skipped.
            if (context.InitialRequestMessage.RequestUri?.Scheme != Uri.UriSchemeHttps)
            {
                // The address actually connected to is checked, after DNS, so a local-looking name
                // that resolves to a public address is still refused.
                var address = (socket.RemoteEndPoint as IPEndPoint)?.Address;
                if (address is null || !HomeNetwork.IsHomeNetwork(address))
                {
                    throw new SourceException(FailureReason.InsecureConnection, "HTTPS required: " + context.DnsEndPoint.Host);
                }
            }
            // The stream owns the socket, so closing the connection closes the socket; the catch
            // below disposes it when the connect or the check fails.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static SourceException HttpError(HttpStatusCode code) => code switch
    {
        HttpStatusCode.Unauthorized => new SourceException(FailureReason.AuthenticationFailed, "HTTP 401"),
        HttpStatusCode.Forbidden => new SourceException(FailureReason.AccessDenied, "HTTP 403"),
        HttpStatusCode.NotFound => new SourceException(FailureReason.NotFound, "HTTP 404"),
        HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented => new SourceException(
            FailureReason.Unsupported, $"HTTP {(int)code}"),
        _ => new SourceException(FailureReason.Protocol, $"HTTP {(int)code}"),
    };
}
