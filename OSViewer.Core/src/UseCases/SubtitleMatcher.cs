using OSViewer.Core.Domain;

namespace OSViewer.Core.UseCases;

/// <summary>
/// Pairs a video with the files that can play as its subtitle.
///
/// `SubtitleChoice` decides <i>whether</i> and <i>which kind</i>: an external
/// subtitle, the embedded track, or none. This decides <i>which file</i>, for
/// the common case of several videos and several subtitles in one folder, where
/// picking between them by name alone would be guesswork.
/// </summary>
public static class SubtitleMatcher
{
    // Most to least preferred. When two files share the same name, the one listed
    // first wins.
    private static readonly string[] FormatPreference =
        ["smi", "sami", "srt", "ass", "ssa", "vtt"];

    // The separator is what makes `Movie.en` a partner of `Movie`: without it a
    // subtitle `MovieNight` in the same folder would also qualify.
    private static readonly char[] Separators = ['.', '_', '-', ' '];

    /// <summary>
    /// Returns the matching subtitles, best match first. <paramref name="videoCount"/>
    /// is how many videos the folder holds in total, not just the page being sorted.
    /// </summary>
    public static IReadOnlyList<FileEntry> Find(
        FileEntry video, IReadOnlyList<FileEntry> subtitles, int videoCount)
    {
        // Almost every folder has none, and the names below need lowercasing on each
        // pass over them. Leave before allocating anything.
        if (subtitles.Count == 0)
        {
            return [];
        }

        // Both names are lowercased here and per subtitle below, so "MOVIE.srt" pairs with
        // "movie.mkv"; the ordinal checks that follow then compare lowered names.
        var videoName = video.BaseName.ToLowerInvariant();
        var matched = new List<(FileEntry Entry, int Rank)>();

        foreach (var subtitle in subtitles)
        {
            var subtitleName = subtitle.BaseName.ToLowerInvariant();
            if (subtitleName == videoName)
            {
                // Rank 0: the same base name.
                matched.Add((subtitle, 0));
            }
            else if (subtitleName.Length > videoName.Length
                     && subtitleName.StartsWith(videoName, StringComparison.Ordinal)
                     && Separators.Contains(subtitleName[videoName.Length]))
            {
                // Rank 1 example: video "movie" (5 chars) and subtitle "movie.en" has '.' at index
                // 5, so it qualifies; "movienight" has 'n' there and does not.
                matched.Add((subtitle, 1));
            }
        }

        // With one video there is nothing to be wrong about, and a subtitle beside it
        // named for something else entirely is still worth offering.
        if (matched.Count == 0 && videoCount == 1)
        {
            // Rank 2 takes every subtitle, but only when no name matched and the folder holds a
            // single video.
            matched = [.. subtitles.Select(s => (s, 2))];
        }

        return [.. matched
            .OrderBy(s => s.Rank)
            .ThenBy(s =>
            {
                // Extensions absent from FormatPreference get int.MaxValue and sort after every
                // listed format; the ordinal name order below then settles any remaining tie.
                var index = Array.IndexOf(FormatPreference, s.Entry.Extension);
                return index < 0 ? int.MaxValue : index;
            })
            .ThenBy(s => s.Entry.Name, StringComparer.Ordinal)
            .Select(s => s.Entry)];
    }
}
