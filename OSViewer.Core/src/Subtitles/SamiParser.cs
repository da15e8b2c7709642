/*
 * Splits a SAMI file at each SYNC tag and at each P tag between two SYNCs, keeps one open cue per
 * class, and returns one track for every class that produced cues. ParseStyles reads names and
 * languages from the first style block, FindSyncs records each SYNC's offsets and start time, and
 * Paragraphs cuts the text between neighbouring SYNCs into per-class pieces. Classes are matched
 * without regard to case, while the spelling first seen is kept for labels.
 */
namespace OSViewer.Core.Subtitles;

using OSViewer.Core.Domain;
using System.Text.RegularExpressions;

/// <summary>
/// SAMI parser. Each &lt;SYNC Start=ms&gt; closes the open cue of every class it names and
/// opens a new one; &lt;P Class=X&gt; picks the track, and a blank paragraph only closes the
/// cue in that class. Cues still open at the end last four seconds.
/// </summary>
public static class SamiParser {
    private const long TrailingCueMs = 4000;
    private const int MaxSyncs = 20_000;
    /// <summary>
    /// Only the first 16 P tags after each SYNC are read.
    /// </summary>
    private const int MaxParagraphs = 16;
    /// <summary>
    /// The style block is cut to this many characters from its opening tag.
    /// </summary>
    private const int MaxStyleChars = 64 * 1024;
    /// <summary>
    /// Classes beyond the first 16 distinct ones are ignored.
    /// </summary>
    private const int MaxClasses = 16;
    private static readonly Regex Sync = new(@"<sync\b([^<>]{0,512})>",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    /// <summary>
    /// Accepts an optional quote and minus sign, so negative start times parse.
    /// </summary>
    private static readonly Regex Start = new(@"start\s*=\s*[""']?\s*(-?\d{1,10})",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Regex Paragraph = new(@"<p\b([^<>]{0,512})>",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Regex Class = new(@"class\s*=\s*[""']?([\w-]{1,64})",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Regex StyleClass = new(@"\.([\w-]{1,64})\s*\{([^}]{0,1024})\}",
        RegexOptions.NonBacktracking);
    private static readonly Regex StyleName = new(@"name\s*:\s*([^;]+)",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Regex StyleLang = new(@"lang\s*:\s*([^;]+)",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    private sealed record ClassInfo(string? Name, string? Language);
    /// <summary>
    /// Begin and End are the tag's offsets in the text; StartMs is null when no Start value parses.
    /// </summary>
    private readonly record struct SyncTag(int Begin, int End, long? StartMs);

    public static IReadOnlyList<SubtitleTrack> Parse(string text, string label) {
        var styles = ParseStyles(text);
        var syncs = FindSyncs(text);
        // Text after the last closing body tag is never read as cue text.
        var bodyEnd = text.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
        if (bodyEnd < 0) bodyEnd = text.Length;
        var open = new Dictionary<string, (long At, string Html)>();
        var cuesByClass = new Dictionary<string, List<SubtitleCue>>();
        var keyOrder = new List<string>();
        var displayClass = new Dictionary<string, string>();
        var total = 0;
        for (var i = 0; i < syncs.Count; i++) {
            if (i >= MaxSyncs || total >= SubtitleHtml.MaxCues) break;
            var sync = syncs[i];
            // A SYNC without a usable Start adds nothing, yet its Begin still ends the previous
            // SYNC's block.
            if (sync.StartMs is not { } start) continue;
            // Max keeps the slice valid when a SYNC sits after the closing body tag; its block is
            // then empty.
            var end = Math.Max(i + 1 < syncs.Count ? syncs[i + 1].Begin : bodyEnd, sync.End);
            foreach (var (css, html) in Paragraphs(text[sync.End..end])) {
                var key = css.ToLowerInvariant();
                if (!displayClass.ContainsKey(key)) {
                    if (displayClass.Count >= MaxClasses) continue;
                    displayClass[key] = css;
                }
                // The open cue is removed either way but kept only if this start is later, so an
                // equal or earlier time discards it.
                if (open.Remove(key, out var prev) && start > prev.At) {
                    if (!cuesByClass.TryGetValue(key, out var list)) {
                        cuesByClass[key] = list = [];
                        keyOrder.Add(key);
                    }
                    list.Add(new SubtitleCue(prev.At, start, prev.Html));
                    total++;
                }
                var clean = SubtitleHtml.Sanitize(html.Length > SubtitleHtml.MaxCueChars ? html[..SubtitleHtml.MaxCueChars] : html, false);
                // A blank paragraph leaves the class with no open cue, which is how it clears the
                // screen.
                if (!SubtitleHtml.IsBlank(clean)) open[key] = (start, clean);
            }
        }
        // Cues still open when the loop ends are added after it, so they are not counted in total.
        foreach (var (key, (at, html)) in open) {
            if (!cuesByClass.TryGetValue(key, out var list)) {
                cuesByClass[key] = list = [];
                keyOrder.Add(key);
            }
            list.Add(new SubtitleCue(at, at + TrailingCueMs, html));
        }
        var nonEmpty = keyOrder.Where(k => cuesByClass[k].Count > 0).ToList();
        return nonEmpty.Select(key => {
            styles.TryGetValue(key, out var info);
            var className = displayClass.GetValueOrDefault(key);
            // The name comes from the style's name property, else the class as first written; a
            // paragraph with no class gives null.
            string? trackName = info?.Name ?? (string.IsNullOrEmpty(className) ? null : className);
            // A suffix is added only with several tracks: label "Movie" and an unnamed class ENCC
            // give "Movie (ENCC)".
            var trackLabel = nonEmpty.Count > 1 && trackName is not null ? $"{label} ({trackName})" : label;
            return new SubtitleTrack(trackLabel, cuesByClass[key],
                info?.Language ?? (string.IsNullOrEmpty(className) ? null : className), null);
        }).ToList();
    }

    private static List<SyncTag> FindSyncs(string text) {
        var list = new List<SyncTag>();
        foreach (Match match in Sync.Matches(text)) {
            // Up to MaxSyncs + 1 tags are stored, so the last SYNC that Parse handles still ends
            // at the next tag.
            if (list.Count > MaxSyncs) break;
            long? startMs = Start.Match(match.Groups[1].Value) is { Success: true } st &&
                            long.TryParse(st.Groups[1].Value, out var ms) ? ms : null;
            list.Add(new SyncTag(match.Index, match.Index + match.Length, startMs));
        }
        return list;
    }

    private static List<(string Css, string Html)> Paragraphs(string block) {
        var marks = new List<(int Tag, int Content, string Css)>();
        foreach (Match tag in Paragraph.Matches(block)) {
            if (marks.Count >= MaxParagraphs) break;
            var cls = Class.Match(tag.Groups[1].Value);
            marks.Add((tag.Index, tag.Index + tag.Length, cls.Success ? cls.Groups[1].Value : ""));
        }
        // A block without P tags becomes one piece in the empty class.
        if (marks.Count == 0) return [("", block)];
        var result = new List<(string, string)>(marks.Count);
        for (var i = 0; i < marks.Count; i++) {
            var until = i + 1 < marks.Count ? marks[i + 1].Tag : block.Length;
            // Each piece runs from the end of its P tag to the next P tag, so text before the
            // first P is dropped.
            result.Add((marks[i].Css, block[marks[i].Content..until]));
        }
        return result;
    }

    private static Dictionary<string, ClassInfo> ParseStyles(string text) {
        var styles = new Dictionary<string, ClassInfo>();
        var close = text.IndexOf("</style", StringComparison.OrdinalIgnoreCase);
        if (close < 0) return styles;
        // The last opening style tag before the first closing one is used; with none, the block
        // starts at offset 0.
        var open = text.LastIndexOf("<style", close, StringComparison.OrdinalIgnoreCase);
        var block = text[Math.Max(open, 0)..Math.Min(close, Math.Max(open, 0) + MaxStyleChars)];
        foreach (Match match in StyleClass.Matches(block)) {
            var css = match.Groups[2].Value;
            var name = StyleName.Match(css);
            var lang = StyleLang.Match(css);
            // A later rule for the same class, in any case, replaces the earlier one.
            styles[match.Groups[1].Value.ToLowerInvariant()] = new ClassInfo(
                name.Success ? name.Groups[1].Value.Trim().Trim('"', '\'') : null,
                lang.Success ? lang.Groups[1].Value.Trim().Trim('"', '\'') : null);
        }
        return styles;
    }
}
