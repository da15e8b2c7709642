/*
 * Reads a script line by line, notes whether the current section is [Events], adopts any Format
 * line there as the field layout, and turns each Dialogue line into a cue when its start, end and
 * text fields all parse. ParseTime reads the times and Convert rewrites the text before handing it
 * to SubtitleHtml.Sanitize. Reading stops once SubtitleHtml.MaxCues cues exist, and text is cut to
 * SubtitleHtml.MaxCueChars first.
 */
namespace OSViewer.Core.Subtitles;

using OSViewer.Core.Domain;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// ASS/SSA (v4.00+/v4.00++) dialogue parser. The layout comes from the Events Format line;
/// text is converted from libass markup to the sanitizer tag set and drawing runs as
/// {\p1}...{\p0} blocks are dropped. The raw script is kept on the track.
/// </summary>
public static class AssParser {
    /// <summary>
    /// Used when [Events] has no Format line, so the text is then the tenth field.
    /// </summary>
    private static readonly string[] DefaultFormat = [
        "layer", "start", "end", "style", "name", "marginl", "marginr", "marginv", "effect", "text"];
    /// <summary>
    /// Hours have no digit limit, and minutes and seconds are not range-checked, so 0:99:00 counts
    /// as 99 minutes.
    /// </summary>
    private static readonly Regex Time = new(@"^(\d+):(\d{1,2}):(\d{1,2})(?:[.,](\d{1,3}))?$",
        RegexOptions.NonBacktracking);
    /// <summary>
    /// Anchored, so only a bare i, b, u or p followed by digits matches; tags such as pos(1,2) or
    /// bord2 are skipped.
    /// </summary>
    private static readonly Regex Override = new(@"^(i|b|u|p)(\d+)$", RegexOptions.NonBacktracking);

    public static SubtitleTrack Parse(string text, string label) {
        var inEvents = false;
        var format = DefaultFormat;
        var cues = new List<SubtitleCue>();
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line && cues.Count < SubtitleHtml.MaxCues) {
            var trimmed = line.Trim();
            // Any other section header switches event parsing off until [Events] appears again.
            if (trimmed.StartsWith('[')) { inEvents = trimmed.Equals("[Events]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inEvents) continue;
            if (trimmed.StartsWith("Format:", StringComparison.OrdinalIgnoreCase)) {
                format = trimmed[(trimmed.IndexOf(':') + 1)..].Split(',').Select(s => s.Trim().ToLowerInvariant()).ToArray();
                continue;
            }
            if (!trimmed.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase)) continue;
            // Splitting into at most format.Length pieces keeps commas inside the last field,
            // normally the text, in that field.
            var fields = trimmed[(trimmed.IndexOf(':') + 1)..].Split(',', format.Length);
            if (fields.Length < format.Length) continue;
            // A field missing from the layout gives index -1, At returns null and the line is
            // skipped.
            var start = ParseTime(At(fields, Array.IndexOf(format, "start")));
            var end = ParseTime(At(fields, Array.IndexOf(format, "end")));
            var raw = At(fields, Array.IndexOf(format, "text"));
            if (start is null || end is null || raw is null) continue;
            var html = Convert(raw.Length > SubtitleHtml.MaxCueChars ? raw[..SubtitleHtml.MaxCueChars] : raw);
            // Cues whose end is not after their start, or whose converted text is blank, are
            // dropped.
            if (end > start && !SubtitleHtml.IsBlank(html)) cues.Add(new SubtitleCue(start.Value, end.Value, html));
        }
        return new SubtitleTrack(label, cues, null, text);
    }

    private static string? At(string[] values, int index) =>
        index >= 0 && index < values.Length ? values[index] : null;

    private static long? ParseTime(string? value) {
        if (value is null) return null;
        var match = Time.Match(value.Trim());
        if (!match.Success) return null;
        var fraction = match.Groups[4].Value;
        // The fraction is read as a decimal: "0:01:02.5" gives 500 ms and a total of
        // ((0*60+1)*60+2)*1000+500 = 62500.
        var milliseconds = fraction.Length switch {
            0 => 0L, 1 => long.Parse(fraction) * 100L, 2 => long.Parse(fraction) * 10L,
            _ => long.Parse(fraction[..3])
        };
        return (((long.Parse(match.Groups[1].Value) * 60) + long.Parse(match.Groups[2].Value)) * 60
                + long.Parse(match.Groups[3].Value)) * 1000 + milliseconds;
    }

    private static string Convert(string raw) {
        var sb = new StringBuilder(raw.Length);
        var drawing = false;
        for (var i = 0; i < raw.Length; i++) {
            var c = raw[i];
            if (c == '{') {
                var close = raw.IndexOf('}', i);
                // An unclosed brace ends conversion, so everything from it onward is lost.
                if (close < 0) break;
                foreach (var tag in raw[(i + 1)..close].Split('\\')) {
                    var match = Override.Match(tag.Trim());
                    if (!match.Success) continue;
                    // Any number but "0" switches the tag on, so b700 emits <b>.
                    var on = match.Groups[2].Value != "0";
                    switch (match.Groups[1].Value) {
                        case "i": sb.Append(on ? "<i>" : "</i>"); break;
                        case "b": sb.Append(on ? "<b>" : "</b>"); break;
                        case "u": sb.Append(on ? "<u>" : "</u>"); break;
                        // While drawing is on, plain characters and unknown escapes are dropped,
                        // but \N, \n and \h still produce output.
                        case "p": drawing = on; break;
                    }
                }
                // Jumping to the brace lets the loop's increment resume just after it.
                i = close;
            } else if (c == '\\' && i + 1 < raw.Length) {
                switch (raw[i + 1]) {
                    case 'N': case 'n': sb.Append('\n'); break;
                    case 'h': sb.Append(' '); break;
                    default: if (!drawing) sb.Append(c).Append(raw[i + 1]); break;
                }
                i++;
            } else if (!drawing) sb.Append(c);
        }
        return SubtitleHtml.Sanitize(sb.ToString(), newlineAsBreak: true);
    }
}
