using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>
/// Speech providers return words with start/end times. Subtitles are
/// sentences; this is the one place that groups them, so every speech
/// provider agrees on what a sentence is.
/// </summary>
internal static class Speech
{
    /// <summary>A gap this long ends a sentence even without ending punctuation.</summary>
    private const long PauseMs = 700;

    private static readonly HashSet<char> SentenceEnd = ['.', '?', '!', '。', '？', '！'];

    public static List<TranscriptSegment> SentencesOf(IReadOnlyList<TranscriptSegment> words)
    {
        var sentences = new List<TranscriptSegment>();
        // A start of -1 means no sentence is open; Flush resets it, so the next word opens a new
        // one.
        long start = -1, end = 0;
        var text = new System.Text.StringBuilder();

        void Flush()
        {
            // A sentence of only whitespace is dropped, but its state is still reset.
            if (!string.IsNullOrWhiteSpace(text.ToString()))
                sentences.Add(new TranscriptSegment(start, end, text.ToString().Trim()));
            text.Clear();
            start = -1;
        }

        foreach (var word in words)
        {
            // The gap runs from the last word's end to this word's start: end 1200, start 2000 is
            // 800 ms and splits. Exactly 700 does not.
            if (start >= 0 && word.StartMs - end > PauseMs) Flush();
            if (start < 0) start = word.StartMs;

            // Some words come with a leading space and some without.
            // Add one only where it is missing.
            if (text.Length > 0 && !word.Text.StartsWith(' ')) text.Append(' ');
            text.Append(word.Text);
            end = word.EndMs;

            var trimmed = word.Text.TrimEnd();
            // Trimmed first, so a trailing space does not hide the closing punctuation.
            if (trimmed.Length > 0 && SentenceEnd.Contains(trimmed[^1])) Flush();
        }
        // The last words are kept even if they never reach punctuation or a pause.
        Flush();
        return sentences;
    }

    public static long Ms(double seconds)
    {
        // Rounds half up to whole milliseconds: 1.2346 s gives 1235. NaN gives 0.
        return double.IsNaN(seconds) ? 0 : (long)Math.Floor(seconds * 1000 + 0.5);
    }

    /// <summary>
    /// Providers return a two-letter code or an ISO 639-2/3 one, and rarely
    /// nothing. Only a two-letter code is worth asking a translator about.
    /// </summary>
    public static string? LanguageCode(string value)
    {
        var code = value.Trim().ToLowerInvariant();
        // "en" is kept; "eng" or a code with digits gives null.
        return code.Length == 2 && code.All(char.IsLetter) ? code : null;
    }
}
