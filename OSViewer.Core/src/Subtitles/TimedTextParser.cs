/*
 * Parses SRT and WebVTT text into one subtitle track. Parse reads at most MaxLines lines and scans
 * for timing lines. The text lines after each one form a cue until a blank line or the next cue
 * begins, and the text is cleaned and sent through SubtitleHtml.Sanitize. Millis turns the
 * captured time groups into milliseconds.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OSViewer.Core.Domain;

namespace OSViewer.Core.Subtitles;

// SRT/WebVTT both "HH:MM:SS,mmm --> HH:MM:SS.mmm", text runs until blank line
public static class TimedTextParser
{
    private const int MaxLines = 200000;

    private static bool IsTiming(string line) => line.Contains("-->", StringComparison.Ordinal) && Timing.IsMatch(line);

    public static SubtitleTrack Parse(string text, string label)
    {
        var lines = new List<string>();
        {
            using var reader = new StringReader(text);
            while (lines.Count < MaxLines && reader.ReadLine() is { } read) lines.Add(read);
        }
        var cues = new List<SubtitleCue>();
        // The inner loop leaves c on the line where the next timing search must start.
        var c = 0;
        while (c < lines.Count && cues.Count < SubtitleHtml.MaxCues)
        {
            var match = lines[c].Contains("-->", StringComparison.Ordinal) ? Timing.Match(lines[c]) : null;
            if (match is null || !match.Success) { c++; continue; }
            long start = Millis(match, 1);
            long end = Millis(match, 5);
            c++;
            var builder = new StringBuilder();
            for (; c < lines.Count; c++)
            {
                var line = lines[c];
                if (string.IsNullOrWhiteSpace(line)) { c++; break; }
                // A cue index number would glue onto its predecessor as a phantom line
                if (IsTiming(line) || (c + 1 < lines.Count && Index.IsMatch(line) && IsTiming(lines[c + 1]))) break;
                // Past the cap, lines are still consumed so the cue ends in the right place, but
                // their text is dropped.
                if (builder.Length >= SubtitleHtml.MaxCueChars) continue;
                if (builder.Length > 0) builder.Append('\n');
                var raw = line.Trim();
                builder.Append(raw, 0, Math.Min(raw.Length, SubtitleHtml.MaxCueChars - builder.Length));
            }
            // Cues ending at or before their start, or with no text, are skipped; c already points
            // past them.
            if (end <= start || builder.Length == 0) continue;
            // WebVTT timestamps / ASS overrides never reach HTML converter
            var content = VttTimestampTag.Replace(builder.ToString(), "");
            content = AssOverride.Replace(content, "");
            var html = SubtitleHtml.Sanitize(content, newlineAsBreak: true);
            if (!SubtitleHtml.IsBlank(html)) cues.Add(new SubtitleCue(start, end, html));
        }
        return new SubtitleTrack(label, cues, null, null);
    }

    private static long Millis(Match match, int first)
    {
        var groups = match.Groups;
        // Hour and millis groups optional
        var hours = long.TryParse(groups[first].Value, out var h) ? h : 0;
        var minutes = long.Parse(groups[first + 1].Value, CultureInfo.InvariantCulture);
        var seconds = long.Parse(groups[first + 2].Value, CultureInfo.InvariantCulture);
        // The fraction is padded on the right, so "1:02:03,4" gives ((1*60+2)*60+3)*1000+400 =
        // 3723400 ms; a missing hours or fraction group counts as 0.
        var millis = long.TryParse(groups[first + 3].Value.PadRight(3, '0'), out var m) ? m : 0;
        return ((hours * 60 + minutes) * 60 + seconds) * 1000 + millis;
    }

    /// <summary>
    /// Groups 1 to 4 hold the start's hours, minutes, seconds and fraction, and groups 5 to 8 the
    /// end's, hence Millis is called with 1 and 5.
    /// </summary>
    private static readonly Regex Timing = new(@"(?:(\d{1,3}):)?(\d{1,2}):(\d{1,2})(?:[,.](\d{1,3}))?\s*-->\s*(?:(\d{1,3}):)?(\d{1,2}):(\d{1,2})(?:[,.](\d{1,3}))?", RegexOptions.NonBacktracking);
    private static readonly Regex Index = new(@"^\s*\d+\s*$", RegexOptions.NonBacktracking);
    private static readonly Regex VttTimestampTag = new(@"<\d{1,2}:\d{2}(?::\d{2})?[.,]\d{3}>", RegexOptions.NonBacktracking);
    private static readonly Regex AssOverride = new(@"\{\\[^}]{0,256}\}", RegexOptions.NonBacktracking);
}
