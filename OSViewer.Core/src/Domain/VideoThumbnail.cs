namespace OSViewer.Core.Domain;

/// <summary>
/// Policy for the list thumbnail captured during established video playback:
/// decides whether a captured frame is allowed to replace one.
/// </summary>
public static class VideoThumbnail
{
    /// <param name="kind">The kind of media playing; only video is captured.</param>
    /// <param name="positionMs">Current playback position in milliseconds; a position
    /// under 10s blocks capture.</param>
    /// <param name="durationMs">Total media length in milliseconds; a position at or past
    /// 95% of it blocks capture. A zero or negative value skips that check.</param>
    /// <param name="ended">True once the clip has played to its end.</param>
    /// <param name="watchedMs">Accumulated watch time for this playback session, in
    /// milliseconds; compared against <see cref="MinWatchedMs"/> so seeking past 10s
    /// without watching blocks capture.</param>
    /// <returns>True when a frame should be captured — i.e. this is a video clip, it has
    /// not ended, playback is past the 10s cutoff, has been watched for at least
    /// <see cref="MinWatchedMs"/>, and is not in the final 5% of the media.</returns>
    public static bool ShouldCapture(
        MediaKind kind, long positionMs, long durationMs, bool ended, long watchedMs)
    {
        if (kind != MediaKind.Video || ended) return false;
        // Frames from the first 10s are never captured.
        if (positionMs < 10000) return false;
        if (watchedMs < MinWatchedMs) return false;
        // Double division avoids integer truncation. With a 100000 ms duration, a position of
        // 95000 gives 0.95 and is refused.
        if (durationMs > 0 && positionMs / (double)durationMs >= 0.95) return false;
        return true;
    }

    /// <summary>Minimum watch time in this session before a frame may be captured.</summary>
    public const long MinWatchedMs = 3000;

    /// <summary>Width in pixels of the stored thumbnail.</summary>
    public const int Width = 400;

    /// <summary>Luma below which a pixel counts as dark.</summary>
    internal const int DarkLuma = 28;

    /// <summary>Share of sampled pixels that must be dark before such a frame is rejected.</summary>
    internal const double DarkRatio = 0.98;

    /// <summary>
    /// Whether <c>bgra</c> is the near-black a title card or fade produces — rejected even
    /// though <see cref="ShouldCapture"/> would otherwise accept it, since a black
    /// thumbnail carries no identity for the item it points at. A buffer too small
    /// for the given size also counts as dark.
    /// </summary>
    public static bool IsMostlyDark(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // The last row only needs width*4 bytes, not a full stride. At 400×225 with stride 1600
        // this is 1600*224 + 1600 bytes.
        if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < stride * (height - 1) + width * 4)
            return true;
        // Roughly 40,000 samples whatever the size, then BT.601 integer luma.
        var step = Math.Max(1, (int)Math.Sqrt((double)width * height / 40000));
        long dark = 0, sampled = 0;
        for (var y = 0; y < height; y += step)
        {
            var row = bgra.Slice(y * stride, width * 4);
            for (var x = 0; x < width; x += step)
            {
                var p = x * 4;
                // Pixels are stored B,G,R, so p+2 is red. The weights sum to 256, so the shift
                // gives 0–255.
                if ((77 * row[p + 2] + 150 * row[p + 1] + 29 * row[p]) >> 8 < DarkLuma) dark++;
                sampled++;
            }
        }
        return sampled == 0 || (double)dark / sampled >= DarkRatio;
    }
}
