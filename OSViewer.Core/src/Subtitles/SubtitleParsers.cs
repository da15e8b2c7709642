/*
 * Chooses a parser for subtitle text by sniffing its first 4096 characters, falling back to the
 * file extension, then drops empty tracks and ranks the rest. Content markers win over the
 * extension, so a .srt file holding a SAMI document is still parsed as SAMI.
 */
using System.Globalization;
using OSViewer.Core.Domain;

namespace OSViewer.Core.Subtitles;

// Sidecar subtitle parsing (.srt/.smi/.ass/.ssa/.vtt)
public static class SubtitleParsers
{
    public static IReadOnlyList<SubtitleTrack> Parse(string text, string extension, string label, CultureInfo culture)
    {
        // Leading BOM and whitespace are trimmed so the WEBVTT header can be tested with
        // StartsWith.
        var head = (text.Length > 4096 ? text[..4096] : text).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        string kind;
        if (head.Contains("<sami", StringComparison.OrdinalIgnoreCase) || head.Contains("<sync", StringComparison.OrdinalIgnoreCase)) kind = "smi";
        else if (head.Contains("[script info]", StringComparison.OrdinalIgnoreCase) || head.Contains("[events]", StringComparison.OrdinalIgnoreCase)) kind = "ass";
        else if (head.StartsWith("WEBVTT", StringComparison.Ordinal)) kind = "vtt";
        else kind = extension.ToLowerInvariant();
        // Any other kind, srt and vtt included, goes to TimedTextParser.
        IReadOnlyList<SubtitleTrack> tracks = kind switch
        {
            "smi" or "sami" => SamiParser.Parse(text, label),
            "ass" or "ssa" => [AssParser.Parse(text, label)],
            _ => [TimedTextParser.Parse(text, label)],
        };
        // Drop empty tracks; tracks matching the UI language come first
        return tracks.Where(t => !t.IsEmpty).OrderByDescending(t => MatchesCulture(t, culture)).ToList();
    }

    private static bool MatchesCulture(SubtitleTrack track, CultureInfo culture)
    {
        var language = track.Language?.ToLowerInvariant();
        if (language is null) return false;
        var candidates = new List<string>
        {
            culture.TwoLetterISOLanguageName.ToLowerInvariant(),
            culture.ThreeLetterISOLanguageName.ToLowerInvariant(),
        };
        // For ko-KR the candidates are ko, kor, kr and kr once more, so a track language of "kr"
        // matches by prefix and "en-kr" by the "-kr" check.
        if (culture.Name.Contains('-')) candidates.Add(culture.Name[(culture.Name.LastIndexOf('-') + 1)..].ToLowerInvariant());
        if (candidates[0] == "ko") candidates.Add("kr"); // SAMI <lang> label vs language tag
        return candidates.Where(c => c.Length >= 2).Any(c => language.StartsWith(c, StringComparison.Ordinal) || language.Contains("-" + c, StringComparison.Ordinal));
    }
}
