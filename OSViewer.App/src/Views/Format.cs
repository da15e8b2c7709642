using System.Globalization;

namespace OSViewer.App.Views;

/// <summary>Presentation formatting — byte sizes and playback times.</summary>
public static class Format
{
    public static string Size(long bytes)
    {
        // A negative size marks a directory, which shows as an empty string.
        if (bytes < 0) return ""; // directories have no size
        if (bytes < 1024) return $"{bytes} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes / 1024.0;
        int i = 0;
        // Scaling stops at TB, so larger sizes stay in TB with a bigger number.
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }
        // Values of 100 or more drop the decimal: 1536 bytes gives "1.5 KB", while 153600 gives
        // "150 KB".
        return string.Format(CultureInfo.InvariantCulture, value >= 100 ? "{0:0} {1}" : "{0:0.0} {1}", value, units[i]);
    }

    /// <summary>Playback time as m:ss, or h:mm:ss past an hour.</summary>
    public static string Time(long millis)
    {
        // Negative input counts as zero, and partial seconds are truncated: 3725999 ms gives
        // "1:02:05".
        long total = Math.Max(0, millis) / 1000;
        long h = total / 3600, m = total % 3600 / 60, s = total % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    /// <summary>A subtitle delay as a signed value in seconds, for example "+0.5 s".</summary>
    public static string Offset(long millis)
        => string.Format(CultureInfo.InvariantCulture, "{0:+0.0;-0.0;+0.0} s", millis / 1000.0);

    /// <summary>A Unix epoch-millis timestamp as a date, or an empty string when unknown.</summary>
    public static string Date(long millis)
        => millis <= 0 ? ""
            : DateTimeOffset.FromUnixTimeMilliseconds(millis).LocalDateTime
                .ToString("d", CultureInfo.CurrentUICulture);
}
