namespace OSViewer.Core.Domain;

/// <summary>
/// One subtitle track: its UI label, optional language, its cues sorted by
/// start time at construction, and the full ASS script for styled rendering
/// (null when absent).
/// </summary>
public sealed class SubtitleTrack
{
    // Longest cue duration, capped at one minute. Lets ActiveAt find overlapping cues
    // without scanning back to the start of the track.
    private readonly long _lookBehindMs;

    public string Label { get; }
    public string? Language { get; }
    public IReadOnlyList<SubtitleCue> Cues { get; }
    public string? AssSource { get; }

    public SubtitleTrack(
        string label,
        IEnumerable<SubtitleCue> cues,
        string? language = null,
        string? assSource = null)
    {
        Label = label;
        Language = language;
        AssSource = assSource;
        // OrderBy is stable, so cues with equal starts keep their input order. ActiveAt depends on
        // this sort.
        Cues = cues.OrderBy(c => c.StartMs).ToList();
        // Because of the cap, a cue longer than a minute stops being reported once its start is
        // more than 60s before the queried time.
        _lookBehindMs = Math.Min(
            Cues.Count == 0 ? 0 : Cues.Max(c => c.EndMs - c.StartMs),
            60_000);
    }

    public bool IsEmpty => Cues.Count == 0;

    /// <summary>Every cue on screen at <paramref name="timeMs"/>, in start order.</summary>
    public IReadOnlyList<SubtitleCue> ActiveAt(long timeMs)
    {
        var last = LastStartingAtOrBefore(timeMs);
        if (last < 0) return [];

        List<SubtitleCue>? found = null;
        for (var i = last; i >= 0; i--)
        {
            // Cues is sorted by StartMs ascending; a cue starting more than
            // _lookBehindMs before timeMs is treated as ended, so stop here.
            if (Cues[i].StartMs < timeMs - _lookBehindMs) break;
            // EndMs is exclusive: a 1000–2000 cue is not active at 2000.
            if (Cues[i].EndMs <= timeMs) continue;
            found ??= new List<SubtitleCue>(2);
            // The walk runs backwards, so inserting at the front yields start order.
            found.Insert(0, Cues[i]);
        }
        return (IReadOnlyList<SubtitleCue>?)found ?? [];
    }

    /// <summary>Index of the last cue whose start is <= timeMs, or -1.</summary>
    private int LastStartingAtOrBefore(long timeMs)
    {
        var low = 0;
        var high = Cues.Count - 1;
        var result = -1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint correct even if low + high would overflow int.
            var mid = (low + high) >>> 1;
            if (Cues[mid].StartMs <= timeMs) { result = mid; low = mid + 1; }
            else high = mid - 1;
        }
        return result;
    }

    public override string ToString() => $"SubtitleTrack({Label}, {Cues.Count} cues)";
}
