/*
 * Turns a DIDL-Lite browse response into file entries, streaming it once through a reader from
 * SafeXml rather than loading a document tree. Element starts record the current container or item
 * id and the attributes of each res element. Text nodes accumulate into one buffer, and the local
 * Close function acts on each end tag: it fills the pending title and URL, then emits a directory
 * entry for a container or a file entry for an item. Res URLs are checked with IsAllowedUrl
 * against the host that served the control response.
 */
using System.Text;
using System.Xml;
using System.Globalization;
using OSViewer.Core.Domain;
using OSViewer.Core.Net;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.Dlna;

/// <summary>
/// DIDL-Lite reader.
/// </summary>
internal static class DidlParser
{
    public const int MaxFieldChars = 2048;
    public const int MaxMimeChars = 128;

    public static IReadOnlyList<FileEntry> Parse(string didl, string controlHost)
    {
        var entries = new List<FileEntry>();
        if (string.IsNullOrWhiteSpace(didl)) return entries;

        // Both the XML walk and Close capture these locals, so every field holds whatever the most
        // recent container or item and res element left there.
        using var reader = SafeXml.Create(didl);
        var text = new StringBuilder();

        string? id = null;
        string? title = null;
        string? url = null;
        string? mime = null;
        string? resProtocol = null;
        long size = -1;
        long resSize = -1;

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Clearing here and again at the end of Close means the buffer only ever holds
                    // the text of the innermost element just finished.
                    text.Clear();
                    switch (reader.LocalName)
                    {
                        case "container" or "item":
                            id = reader.GetAttribute("id");
                            // Only the title, URL, MIME type and size are reset, which stops one
                            // item's values carrying into the next.
                            title = null; url = null; mime = null; size = -1;
                            break;
                        case "res":
                            resProtocol = reader.GetAttribute("protocolInfo");
                            // NumberStyles.None accepts bare digits only, so "1024" gives 1024,
                            // while "-5", " 12" or a missing attribute all give -1.
                            resSize = long.TryParse(reader.GetAttribute("size"), NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : -1;
                            break;
                    }
                    // A self-closing element produces no EndElement node, so it is closed here
                    // with empty text; an empty res is then rejected by IsAllowedUrl, and an empty
                    // container still lists under its id.
                    if (reader.IsEmptyElement) Close(reader.LocalName);
                    break;

                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    text.Append(reader.Value);
                    break;

                case XmlNodeType.EndElement:
                    Close(reader.LocalName);
                    break;
            }
        }
        return entries;

        void Close(string name)
        {
            var value = text.ToString().Trim();
            switch (name)
            {
                case "title":
                    // Only the first title counts, and one of 3000 characters keeps its first
                    // 2048.
                    if (title == null) title = value.Length <= MaxFieldChars ? value : value[..MaxFieldChars];
                    break;
                case "res":
                    if (url != null) break;
                    // First usable http-get resource wins, so a later sibling <res> cannot redirect the item elsewhere.
                    if (resProtocol?.StartsWith("http-get", StringComparison.Ordinal) == true
                        && IsAllowedUrl(value, controlHost))
                    {
                        url = value;
                        // protocolInfo has the form "http-get:*:video/mp4:*", so the third field
                        // is the MIME type.
                        var protoParts = resProtocol.Split(':');
                        mime = protoParts.Length > 2 && protoParts[2].Length <= MaxMimeChars
                            ? MimeTypes.Sanitize(protoParts[2]) : null;
                        size = resSize;
                    }
                    break;
                case "container":
                    if (id is { Length: > 0 and <= MaxFieldChars })
                        // Containers are always listable.
                        entries.Add(new FileEntry(title ?? id, id, true));
                    break;
                case "item":
                    if (url == null) break;
                    var entry = new FileEntry(title ?? url[(url.LastIndexOf('/') + 1)..], url, false, size, MimeType: mime);
                    if (entry.Kind is MediaKind.Video or MediaKind.Audio or MediaKind.Image) entries.Add(entry);
                    break;
            }
            text.Clear();
        }
    }

    /// <summary>
    /// Only http(s) URLs on the control host itself or on a literal LAN/loopback address are allowed, so a device cannot point playback at an arbitrary host.
    /// </summary>
    internal static bool IsAllowedUrl(string value, string controlHost)
    {
        // A value longer than 2048 characters is refused before any parsing.
        if (value.Length == 0 || value.Length > MaxFieldChars) return false;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || (url.Scheme != "http" && url.Scheme != "https"))
            return false;
        var host = HomeNetwork.HostOf(url);
        return host == controlHost || HomeNetwork.IsLanDeviceLiteral(host);
    }
}
