using System.Globalization;
using System.Text;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Text;

/// <summary>
/// Decodes text files and subtitles. "auto" (or null) detects: a byte-order mark, then strict UTF-8
/// (an incomplete last character is left out), then the legacy code page of the culture's language.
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
        try
        {
            // Text read up to a byte limit may end inside a character: without a flush the decoder
            // holds those last bytes back instead of calling the text invalid.
            var chars = new char[StrictUtf8.GetMaxCharCount(length)];
            return new string(chars, 0, StrictUtf8.GetDecoder().GetChars(span, chars, flush: false));
        }
        catch (DecoderFallbackException) { return CharsetNames.Legacy(culture()).GetString(span); }
    }
}
