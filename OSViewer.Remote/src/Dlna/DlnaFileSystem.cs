using System.Net;
using System.Net.Http;
using OSViewer.Core.Domain;
using OSViewer.Core.Net;
using OSViewer.Core.Ports;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.Dlna;

/// <summary>
/// Browses a DLNA server's ContentDirectory with UPnP Browse actions.
/// Listing is one XML response per folder page; playback is a simple
/// HTTP GET (with Range) against each item's res URI.
/// </summary>
public sealed partial class DlnaFileSystem : IFileSystem
{
    internal const int PageSize = 100;

    internal const long MaxPageBytes = 2 * 1024 * 1024;
    /// <summary>
    /// At PageSize per page, 501 pages give 50,100 items, just past the 50,000-entry cap.
    /// </summary>
    internal const int MaxPages = 501;
    internal const long MaxListingChars = 8 * 1024 * 1024;

    internal static readonly TimeSpan BrowseTimeout = TimeSpan.FromSeconds(30);

    private readonly Source _source;
    private readonly HttpClient _http;
    private readonly string? _controlHost;

    public DlnaFileSystem(Source source, HttpClient http)
    {
        _source = source;
        _http = http;

        // Only ever browse the server that was discovered, never arbitrary hosts
        // taken from the network.
        _controlHost = Uri.TryCreate(source.Host, UriKind.Absolute, out var control)
            ? HomeNetwork.HostOf(control) : null;

        // "0" is the ContentDirectory root container's ObjectID. A size of -1 means unknown.
        Root = new FileEntry(
            Name: source.DisplayName,
            Path: "0",
            IsDirectory: true,
            Size: -1, Modified: 0, MimeType: null, Hidden: false);
    }

    public FileEntry Root { get; }

    public async Task<IReadOnlyList<FileEntry>> ListAsync(FileEntry directory, CancellationToken ct = default)
    {
        var result = new List<FileEntry>();
        var start = 0;
        long kept = 0;

        // Loop until a page comes back empty, reports the end, or hits a cap. NumberReturned alone cannot
        // be trusted to reach the declared total on broken servers.
        for (var page = 0; page < MaxPages; page++)
        {
            ct.ThrowIfCancellationRequested();
            var (items, returned, total) = await BrowseAsync(directory.Path, start, ct).ConfigureAwait(false);
            result.AddRange(items);
            // Advancing by the server's NumberReturned rather than items.Count keeps the next
            // StartingIndex in line with the server's numbering when the two differ.
            start += returned;

            // Server names are stored, deduplicated and searched in memory, so bound their total size.
            kept += items.Sum(e => (long)e.Name.Length + e.Path.Length + (e.MimeType?.Length ?? 0));

            // An empty or counterless page must stop the walk or it would loop to the cap re-fetching the
            // last page; the listing cap alone allows up to MaxPages fetches, which is noticeably slow
            // against a slow server.
            if (returned <= 0 || items.Count == 0 || start >= total || result.Count >= 50000
                || kept >= MaxListingChars)
                break;
        }

        // The last page can overshoot the cap. For example, 49,950 plus 100 gives 50,050, which is
        // trimmed to 50,000.
        return result.Count > 50000 ? result.GetRange(0, 50000) : result;
    }

    public async Task<Stream> OpenReadAsync(FileEntry file, long offset, CancellationToken ct = default)
    {
        // The res URI comes from the server's DIDL, so never fetch a host we
        // have not discovered.
        if (!DidlParser.IsAllowedUrl(file.Path, _controlHost))
            throw new SourceException(FailureReason.NotFound, file.Path);

        using var request = new HttpRequestMessage(HttpMethod.Get, file.Path);
        // An open-ended range, "bytes=offset-", requests everything from the offset onward.
        if (offset > 0)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);

        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (Exception ex) when (!Errors.IsCancellation(ex, ct)) { throw Errors.ToSourceException(ex); }

        // An offset at or past the end is read as end of file: an empty stream, not an error.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            response.Dispose();
            return new MemoryStream(Array.Empty<byte>(), writable: false);
        }
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw HttpError(response.StatusCode);
        }

        try
        {
            var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

            // Servers that ignore Range answer 200; skip to the asked offset so seeking stays roughly accurate.
            if (offset > 0 && response.StatusCode == HttpStatusCode.OK)
                await StreamSkipping.SkipAsync(stream, offset, ct).ConfigureAwait(false);

            // The response is not disposed here. Its Dispose goes to the wrapper, so the
            // connection stays open while the caller reads.
            return new ClosingStream(stream, response.Dispose);
        }
        catch (Exception ex)
        {
            response.Dispose();
            if (Errors.IsCancellation(ex, ct)) throw;
            throw Errors.ToSourceException(ex);
        }
    }

    public async Task<long> GetSizeAsync(FileEntry file, CancellationToken ct = default)
    {
        // A size already known from the listing needs no request.
        if (file.Size >= 0) return file.Size;
        if (!DidlParser.IsAllowedUrl(file.Path, _controlHost)) return -1;

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A separate 30-second limit stops a stalled HEAD. The filter below still passes on
            // the caller's own cancellation, while the timeout and other errors yield -1.
            deadline.CancelAfter(BrowseTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Head, file.Path);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            // A missing Content-Length also yields -1, meaning unknown.
            return response.IsSuccessStatusCode
                ? response.Content.Headers.ContentLength ?? -1 : -1;
        }
        catch (Exception ex) when (!Errors.IsCancellation(ex, ct)) { return -1; }
    }

    public void Dispose()
    {
        // The HttpClient is owned by the caller and is not disposed here.
    }

    // HTTP status from a media server (distinct from protocol/network errors).
    private static SourceException HttpError(HttpStatusCode code) => code switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
            new SourceException(FailureReason.AuthenticationFailed, $"HTTP {(int)code}"),
        HttpStatusCode.NotFound =>
            new SourceException(FailureReason.NotFound, $"HTTP {(int)code}"),
        _ => new SourceException(FailureReason.Protocol, $"HTTP {(int)code}"),
    };
}
