using System.Xml;
using System.Text;
using System.Globalization;
using OSViewer.Remote.Internal;

namespace OSViewer.Remote.WebDav;

internal static class PropfindParser
{
    private const string Dav = "DAV:";
    /// <summary>How much character data a single property adds up to</summary>
    /// <remarks>current_user_principal, displayname, getetag and so on, 64 ki is more than enough for them</remarks>
    internal const int MaxTextChars = 65536;

    /// <summary>Parses a PROPFIND multistatus response</summary>
    public static async Task<IReadOnlyList<Item>> ParseAsync(Stream input, int limit,
        CancellationToken ct)
    {
        var reader = SafeXml.Create(input, true);
        try
        {
            var items = new List<Item>();
            // Values of the current response, reset at each DAV response start; size -1 and
            // modified 0 mean unknown.
            var href  = (string?)null;
            var collection    = false;
            var size          = -1L;
            var modified      = 0L;
            var contentType   = (string?)null;
            // the propstat the property values are being read from
            var pCollection   = false;
            var pSize         = -1L;
            var pModified     = 0L;
            var pType         = (string?)null;
            var text          = new StringBuilder();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        text.Clear();
                        // Only DAV: elements are tracked; the same local names in other namespaces
                        // are ignored.
                        var thisDav = reader.NamespaceURI == Dav;
                        if (thisDav)
                            switch (reader.LocalName)
                            {
                                case "response":  href = null; collection = false; size = -1; modified = 0; contentType = null; break;
                                case "propstat":  pCollection = false; pSize = -1; pModified = 0; pType = null; break;
                                // Set on the start tag, so both <collection/> and
                                // <collection></collection> count.
                                case "collection": pCollection = true; break;
                            }
                        // A self-closing element gets no EndElement node, so it is finished here,
                        // with empty text.
                        if (reader.IsEmptyElement && thisDav
                            && Finish(reader.LocalName, ref items, ref href, ref collection, limit,
                                ref size, ref modified, ref contentType, ref pCollection, ref pSize, ref pModified, ref pType, text, ct))
                            return items;
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // the value of a single element can come in pieces
                        var chunk = await reader.GetValueAsync().ConfigureAwait(false);
                        // The limit covers all pieces of one element together; going past 65536
                        // characters throws rather than cutting the text.
                        if (text.Length + chunk.Length > MaxTextChars)
                            throw new XmlException($"Text longer than {MaxTextChars} characters");
                        text.Append(chunk);
                        break;
                    case XmlNodeType.EndElement:
                        if (reader.NamespaceURI == Dav
                            && Finish(reader.LocalName, ref items, ref href, ref collection, limit, ref size, ref modified, ref contentType, ref pCollection, ref pSize, ref pModified, ref pType, text, ct))
                            return items;
                        text.Clear();
                        break;
                }
            }
            // The document ended before the limit was reached, so every entry read is returned.
            return items;
        }
        finally { reader.Dispose(); }
    }

    /// <summary>The time an IIS style WebDav server puts in getlastmodified, RFC 1123</summary>
    public static long ParseDate(string value)
    {
        // "r" is the RFC 1123 pattern, e.g. "Sun, 06 Nov 1994 08:49:37 GMT".
        if (DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var date))
            return date.ToUnixTimeMilliseconds();
        // Other forms are parsed leniently and taken as UTC without an offset; times before 1970
        // become 0, and text that cannot be parsed gives 0.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out date) ? Math.Max(0, date.ToUnixTimeMilliseconds()) : 0;
    }
    /// <summary>Handles one multistatus element</summary>
    private static bool Finish(string name,
        ref List<Item> items, ref string? href, ref bool collection,
        int limit,
        ref long size,
        ref long modified,
        ref string? contentType,
        ref bool pCollection, ref long pSize, ref long pModified, ref string? pType,
        StringBuilder text, CancellationToken ct)
    {
        var value = text.ToString().Trim();
        switch (name)
        {
            case "href":
                // The first href of a response is the entry's own; later ones, e.g. inside
                // properties, do not replace it.
                href ??= value;
                break;
            case "getcontentlength":
                // NumberStyles.None rejects signs, inner spaces and group separators, so "-5" or
                // "1,024" gives -1.
                pSize = long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : -1;
                break;
            case "getlastmodified":
                pModified = ParseDate(value);
                break;
            case "getcontenttype":
                pType = value.Length == 0 ? null : value;
                break;
            case "status":
                // the propstat one per 200 status, one per 404 for the properties
                // the server hasn't got, and that 404 must not blank the 200 ones
                if (!value.Contains(" 200", StringComparison.Ordinal))
                    break;
                collection  |= pCollection;
                // Only known values are carried over, so with several 200 propstats, later known
                // values win.
                if (pSize >= 0) size = pSize;
                if (pModified > 0) modified = pModified;
                if (pType != null) contentType = pType;
                break;
            case "response":
                // A response without href is dropped and does not count toward the limit.
                if (href != null)
                    items.Add(new Item(href, collection, size, modified, contentType));
                // With limit 0 or below, reading stops at the end of the first response.
                if (items.Count >= limit)
                    return true;
                // a huge dataset has a lot of entries, do not carry on doing it
                // after the client has closed the connection
                ct.ThrowIfCancellationRequested();
                break;
        }
        // the character data of an element is only its own, another element
        // with no element children resets it
        text.Clear();
        return false;
    }

    /// <summary>One entry of a multistatus response</summary>
    public sealed record Item(string Href, bool IsCollection, long Size, long Modified, string? ContentType);
}
