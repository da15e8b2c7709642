namespace OSViewer.Remote.Internal;

internal static class EpochTime
{
    /// <summary>Unix milliseconds for filters and date comparisons; 0 stands for a missing date.</summary>
    public static long Millis(DateTime time)
    {
        // Checked before the Kind is looked at, so either extreme maps to 0 whatever its Kind.
        if (time == DateTime.MinValue || time == DateTime.MaxValue) return 0; // treated as missing
        // A Local value is converted using this machine's time zone.
        var utc = time.Kind switch
        {
            DateTimeKind.Utc => time,
            DateTimeKind.Local => time.ToUniversalTime(),
            // Unspecified is taken as UTC by convention, so taking it as local on a machine in a nonzero zone would not shift every such date.
            _ => DateTime.SpecifyKind(time, DateTimeKind.Utc),
        };
        // A date at or before 1970 counts as missing too.
        var millis = new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        return millis <= 0 ? 0 : millis;
    }
}
