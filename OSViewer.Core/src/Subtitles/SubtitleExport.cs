/*
 * Saves a subtitle track to disk under a filtered file name, as its stored ASS script when it has
 * one or as SRT text rebuilt from its cues otherwise, and returns the written path. ToSrt numbers
 * the cues from 1, formats each start and end through Stamp and converts each cue's HTML through
 * SubtitleHtml.ToSrtText.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using OSViewer.Core.Domain;

namespace OSViewer.Core.Subtitles;

// ASS tracks keep their original script; all others are written as SRT
public static class SubtitleExport
{
    // File names are untrusted; invalid file name characters become '_'
    public static string Write(SubtitleTrack track, string directory, string baseName)
    {
        Directory.CreateDirectory(directory);
        // Builds the name in a single allocation of the same length, replacing each character
        // found in InvalidFileNameChars with '_'.
        var clean = string.Create(baseName.Length, baseName, static (span, name) =>
        {
            for (var i = 0; i < name.Length; i++) span[i] = InvalidFileNameChars.Contains(name[i]) ? '_' : name[i];
        });
        // The name is cut before the extension is added, so the final file name is at most 84
        // characters.
        if (clean.Length > 80) clean = clean[..80];
        var ass = track.AssSource;
        // UTF-8 BOM is harmless in SRT and expected by most Windows tools
        if (ass is not null)
        {
            var path = Path.Combine(directory, clean + ".ass");
            File.WriteAllText(path, ass, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return path;
        }
        else
        {
            var path = Path.Combine(directory, clean + ".srt");
            File.WriteAllText(path, ToSrt(track.Cues), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return path;
        }
    }

    public static string ToSrt(IEnumerable<SubtitleCue> cues)
    {
        var output = new StringBuilder();
        var number = 1;
        foreach (var cue in cues)
        {
            output.Append(number++).Append('\n');
            output.Append(Stamp(cue.StartMs)).Append(" --> ").Append(Stamp(cue.EndMs)).Append('\n');
            output.Append(SubtitleHtml.ToSrtText(cue.Text)).Append("\n\n");
        }
        return output.ToString();
    }

    private static string Stamp(long ms)
    {
        // Negative times clamp to zero, and hours are not wrapped at 24, so 90000000 ms gives
        // 25:00:00,000 and 3723004 ms gives 01:02:03,004.
        if (ms < 0) ms = 0;
        var time = TimeSpan.FromMilliseconds(ms);
        return string.Create(CultureInfo.InvariantCulture, $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00},{time.Milliseconds:000}");
    }

    private static readonly SearchValues<char> InvalidFileNameChars = SearchValues.Create(Path.GetInvalidFileNameChars());
}
