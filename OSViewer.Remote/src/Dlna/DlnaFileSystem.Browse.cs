using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml;
using OSViewer.Core.Domain;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.Dlna;

public sealed partial class DlnaFileSystem
{
    private const string ContentDirectory = "urn:schemas-upnp-org:service:ContentDirectory:1";

    /// <summary>
    /// One page of a container's children: a ContentDirectory Browse (BrowseDirectChildren) from
    /// <paramref name="start"/>, at most <see cref="PageSize"/> items, the reply bounded by
    /// <see cref="MaxPageBytes"/> and <see cref="BrowseTimeout"/>.
    /// </summary>
    private async Task<(IReadOnlyList<FileEntry> Items, int Returned, int Total)> BrowseAsync(
        string objectId, int start, CancellationToken ct)
    {
        var body = string.Create(CultureInfo.InvariantCulture,
            $"""<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" s:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body><u:Browse xmlns:u="{ContentDirectory}"><ObjectID>{SecurityElement.Escape(objectId)}</ObjectID><BrowseFlag>BrowseDirectChildren</BrowseFlag><Filter>*</Filter><StartingIndex>{start}</StartingIndex><RequestedCount>{PageSize}</RequestedCount><SortCriteria></SortCriteria></u:Browse></s:Body></s:Envelope>""");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(BrowseTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _source.Host)
            {
                Content = new StringContent(body, Encoding.UTF8, "text/xml"),
            };
            request.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{ContentDirectory}#Browse\"");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw HttpError(response.StatusCode);

            await using var reply = new LimitedStream(
                await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false), MaxPageBytes);
            using var copy = new MemoryStream();
            await reply.CopyToAsync(copy, deadline.Token).ConfigureAwait(false);
            copy.Position = 0;

            // The DIDL document travels escaped inside Result; the counts beside it.
            string? result = null;
            int returned = 0, total = 0;
            using var reader = SafeXml.Create(copy, false);
            while (!reader.EOF)
            {
                // Reading an element's content moves on to the next node, so only other nodes
                // advance the reader here.
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName is not ("Result" or "NumberReturned" or "TotalMatches"))
                {
                    reader.Read();
                    continue;
                }
                var name = reader.LocalName;
                var value = reader.ReadElementContentAsString();
                if (name == "Result") result = value;
                else if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
                {
                    if (name == "NumberReturned") returned = count; else total = count;
                }
            }
            if (result is null) throw new SourceException(FailureReason.Protocol, "Browse reply without Result");
            return (DidlParser.Parse(result, _controlHost ?? ""), returned, total);
        }
        catch (Exception e) when (e is not SourceException && !Errors.IsCancellation(e, ct))
        {
            if (deadline.IsCancellationRequested) throw new SourceException(FailureReason.Timeout, "Browse timed out", e);
            if (e is XmlException or ResponseTooLargeException) throw new SourceException(FailureReason.Protocol, cause: e);
            throw Errors.ToSourceException(e);
        }
    }
}
