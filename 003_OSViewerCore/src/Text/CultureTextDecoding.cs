using System.Globalization;
using System.Text;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Text;

/// <summary>
/// Decodes text files and subtitles. "auto" (or null) detects: a byte-order mark, then strict UTF-8,
/// then the legacy code page of the culture's language.
/// </summary>
public sealed class CultureTextDecoding(Func<CultureInfo> culture) : ITextDecoding
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    public string Decode(byte[] bytes, int length, string? encoding)
    {
        var named = string.IsNullOrWhiteSpace(encoding) || encoding.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? null : CharsetNames.Resolve(encoding);
        var span = bytes.AsSpan(0, length);
        if (named is not null)
        {
            var preamble = named.Preamble;
            return named.GetString(span.StartsWith(preamble) ? span[preamble.Length..] : span);
        }
        if (span.StartsWith(Encoding.UTF8.Preamble)) return Encoding.UTF8.GetString(span[3..]);
        if (span.StartsWith(Encoding.Unicode.Preamble)) return Encoding.Unicode.GetString(span[2..]);
        if (span.StartsWith(Encoding.BigEndianUnicode.Preamble)) return Encoding.BigEndianUnicode.GetString(span[2..]);
        try { return StrictUtf8.GetString(span); }
        catch (DecoderFallbackException) { return CharsetNames.Legacy(culture()).GetString(span); }
    }
}
