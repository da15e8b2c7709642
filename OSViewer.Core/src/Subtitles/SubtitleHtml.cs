/*
 * Reduces subtitle markup to a small HTML subset and converts that subset back to SRT text.
 * Sanitize walks the input one character at a time. A '<' survives only if TagEnd finds a
 * well-formed tag, which AppendTag then re-emits in canonical form or drops. A '&' survives only
 * if EntityEnd finds a complete entity, and other characters are escaped or normalized before Tidy
 * fixes spacing and edge breaks. In Sanitize output every '<' opens a closed tag, which IsBlank
 * and ToSrtText read.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace OSViewer.Core.Subtitles;

// Only <br>, <b>, <i>, <u> and <font color> survive; everything else is escaped or dropped
// Input is hostile in principle
public static class SubtitleHtml
{
    /// <summary>
    /// Per-cue character and per-track cue limits, enforced by TimedTextParser when it builds cues.
    /// </summary>
    public const int MaxCueChars = 4096;
    public const int MaxCues = 50000;

    /// <summary>
    /// Name scans stop after 16 characters, and TagEnd rejects a tag whose attributes run past 512
    /// characters without a '&gt;', leaving its '&lt;' to be escaped as text.
    /// </summary>
    private const int MaxTagName = 16;
    private const int MaxTagAttribute = 512;
    private const string Break = "<br>";

    public static string Sanitize(string input, bool newlineAsBreak)
    {
        var output = new StringBuilder(input.Length + MaxTagName);
        var position = 0;
        while (position < input.Length)
        {
            var c = input[position];
            switch (c)
            {
                case '<':
                {
                    var end = TagEnd(input, position);
                    // A rejected '<' is escaped and scanning resumes at the next character, so "<
                    // 3" becomes "&lt; 3".
                    if (end > 0) { AppendTag(output, input, position, end); position = end; }
                    else { output.Append("&lt;"); position++; }
                    break;
                }
                case '>':
                    output.Append("&gt;"); position++;
                    break;
                case '&':
                {
                    var end = EntityEnd(input, position);
                    if (end > 0)
                    {
                        // nbsp becomes a plain space
                        if (end - position == 6 && string.Compare(input, position, "&nbsp;", 0, 6, StringComparison.OrdinalIgnoreCase) == 0) output.Append(' ');
                        else output.Append(input, position, end - position);
                        // Other complete entities, numeric ones included, are copied undecoded;
                        // ToSrtText decodes them later.
                        position = end;
                    }
                    else { output.Append("&amp;"); position++; }
                    break;
                }
                // With newlineAsBreak false, line ends become spaces and the cue collapses to one
                // line after Tidy.
                case '\n': output.Append(newlineAsBreak ? Break : " "); position++; break;
                case '\r': position++; break;
                case '\t':
                case ' ': output.Append(' '); position++; break;
                default: output.Append(c); position++; break;
            }
        }
        return Tidy(output.ToString());
    }

    // No real content, no track
    public static bool IsBlank(string html) => string.IsNullOrWhiteSpace(AnyTag.Replace(html, ""));

    public static string ToSrtText(string html)
    {
        var output = new StringBuilder(html.Length);
        var position = 0;
        while (position < html.Length)
        {
            var c = html[position];
            if (c == '<')
            {
                // Should no '>' follow, the loop stops and the remainder is not copied.
                var end = html.IndexOf('>', position);
                if (end < 0) break;
                var tag = html.Substring(position, end - position + 1);
                // Only <br> becomes a line break; b, i, u and font tags are copied unchanged.
                output.Append(tag.Equals(Break, StringComparison.OrdinalIgnoreCase) ? "\n" : tag);
                position = end + 1;
            }
            else if (c == '&')
            {
                var entity = EntityPattern.Match(html, position);
                if (entity.Success && entity.Index == position)
                {
                    var decoded = WebUtility.HtmlDecode(entity.Value);
                    // Decoded angle brackets become ‹ and › so that "&lt;i&gt;" cannot turn into a
                    // real <i> tag in the SRT output.
                    output.Append(decoded == "<" ? "‹" : decoded == ">" ? "›" : decoded);
                    position += entity.Length;
                }
                else { output.Append(c); position++; }
            }
            else
            {
                output.Append(c);
                position++;
            }
        }
        return output.ToString();
    }

    // Look ahead: <name attributes> closed by > before any further <
    private static int TagEnd(string input, int start)
    {
        // Spaces after '<' and after '/' are allowed, so "< / b >" is accepted and returns 7; the
        // name must start with an ASCII letter.
        var position = SkipSpaces(input, start + 1);
        if (position < input.Length && input[position] == '/') position = SkipSpaces(input, position + 1);
        if (position >= input.Length || !char.IsAsciiLetter(input[position])) return -1;
        for (var nameStart = position; position < input.Length && position - nameStart < MaxTagName && char.IsAsciiLetterOrDigit(input[position]); position++) { }
        // Attributes may hold anything but '<' and '>', so "<a<b>" fails at the inner '<', its
        // first '<' is escaped, and "<b>" is taken as a tag on a later pass.
        for (var attributesStart = position; position < input.Length && position - attributesStart < MaxTagAttribute && input[position] != '>' && input[position] != '<'; position++) { }
        return position < input.Length && input[position] == '>' ? position + 1 : -1;
    }

    private static int EntityEnd(string input, int start)
    {
        var position = start + 1;
        if (position >= input.Length) return -1;
        // Numeric references take 1 to 7 decimal or 1 to 6 hex digits; named ones take 2 to 32
        // ASCII letters or digits, starting with a letter.
        if (input[position] == '#')
        {
            position++;
            var hex = position < input.Length && (input[position] == 'x' || input[position] == 'X');
            if (hex) position++;
            var digitsStart = position;
            var max = hex ? 6 : 7; // &#x10FFFF; / &#1114111; is largest codepoint
            while (position < input.Length && position - digitsStart < max && (hex ? char.IsAsciiHexDigit(input[position]) : char.IsAsciiDigit(input[position]))) position++;
            if (position == digitsStart) return -1;
        }
        else
        {
            if (!char.IsAsciiLetter(input[position])) return -1;
            var nameStart = position;
            position++;
            while (position < input.Length && position - nameStart < 32 && char.IsAsciiLetterOrDigit(input[position])) position++;
            if (position - nameStart < 2) return -1; // no HTML entity is one letter
        }
        // The entity needs its ';': "&lt;" at 0 returns 4, while "&lt" returns -1 and its '&'
        // becomes "&amp;".
        return position < input.Length && input[position] == ';' ? position + 1 : -1;
    }

    private static int SkipSpaces(string input, int from)
    {
        var position = from;
        while (position < input.Length && input[position] is ' ' or '\t' or '\r' or '\n' or '\f' or '\v') position++;
        return position;
    }

    // Casing/quotes irrelevant; output is rebuilt in canonical form
    private static readonly Regex Color = new(@"color\s*=\s*[""']?\s*(#?[0-9a-zA-Z]+)", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Regex HexColor = new("^[0-9a-fA-F]{6}$", RegexOptions.NonBacktracking);

    private static void AppendTag(StringBuilder output, string input, int start, int end)
    {
        var position = SkipSpaces(input, start + 1);
        // TagEnd has already vetted the tag, so after the spaces this character is either '/' or
        // the first letter of the name.
        var close = input[position] == '/';
        if (close) position = SkipSpaces(input, position + 1);
        var nameStart = position;
        while (position < end - 1 && position - nameStart < MaxTagName && char.IsAsciiLetterOrDigit(input[position])) position++;
        var name = input[nameStart..position].ToLowerInvariant();
        var attributes = input[position..(end - 1)];
        // Names not listed emit nothing, so "<span>x</span>" keeps only "x"; attributes of b, i, u
        // and br are discarded.
        switch (name)
        {
            case "b": case "i": case "u":
                output.Append(close ? "</" + name + ">" : "<" + name + ">");
                break;
            case "br":
                output.Append(Break);
                break;
            case "font":
                if (close) output.Append("</font>");
                else
                {
                    var match = Color.Match(attributes);
                    if (!match.Success) output.Append("<font>");
                    else
                    {
                        var value = match.Groups[1].Value;
                        // Six hex digits without '#' gain one and keep their case, so FF0000
                        // becomes #FF0000, while Red becomes red and #ff0000 stays as is; the
                        // captured value holds only '#', letters and digits, so no quote can enter
                        // the attribute.
                        var color = HexColor.IsMatch(value) ? "#" + value : value.ToLowerInvariant();
                        output.Append("<font color=\"").Append(color).Append("\">");
                    }
                }
                break;
        }
    }

    private static readonly Regex Spaces = new(" {2,}", RegexOptions.NonBacktracking);
    private static readonly Regex SpaceAroundBreak = new(" ?<br> ?", RegexOptions.NonBacktracking);
    /// <summary>
    /// Limits one tag match to 1024 inner characters; the NonBacktracking option on every pattern
    /// here keeps matching time linear in input length.
    /// </summary>
    private static readonly Regex AnyTag = new("<[^>]{0,1024}>", RegexOptions.NonBacktracking);
    /// <summary>
    /// Accepts the same shapes as EntityEnd, so ToSrtText decodes the entities Sanitize kept.
    /// </summary>
    private static readonly Regex EntityPattern = new("&(#[0-9]{1,7}|#[xX][0-9a-fA-F]{1,6}|[a-zA-Z][a-zA-Z0-9]{1,31});", RegexOptions.NonBacktracking);

    private static string Tidy(string html)
    {
        // For " a <br> <br>" the steps give " a<br><br>", then "a<br><br>" after Trim, then "a"
        // once the trailing breaks are stripped.
        var result = Spaces.Replace(html, " ");
        result = SpaceAroundBreak.Replace(result, Break); // <br> is block; neighbors' spaces would render indent
        result = result.Trim();
        var start = 0;
        var end = result.Length;
        while (string.CompareOrdinal(result, start, Break, 0, Break.Length) == 0 && start + Break.Length <= end) start += Break.Length;
        while (end - Break.Length >= start && string.CompareOrdinal(result, end - Break.Length, Break, 0, Break.Length) == 0) end -= Break.Length;
        return result[start..end].Trim();
    }
}
