using System.Globalization;

namespace OSViewer.App.Mpv;

public static class TrackLabels
{
    /// <summary>
    /// The menu text of a track: its number, then whichever of title, language and codec mpv
    /// knows. For example "2 · Commentary · eng · aac".
    /// </summary>
    public static string Of(MpvTrack track, int ordinal)
    {
        var parts = new List<string> { ordinal.ToString(CultureInfo.CurrentCulture) };
        foreach (var part in new[] { track.Title, track.Lang, track.Codec })
            if (!string.IsNullOrWhiteSpace(part) && !parts.Contains(part, StringComparer.OrdinalIgnoreCase))
                parts.Add(part);
        return string.Join(" · ", parts);
    }
}
