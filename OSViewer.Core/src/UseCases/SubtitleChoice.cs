using OSViewer.Core.Domain;

namespace OSViewer.Core.UseCases;

/// <summary>
/// Which subtitle track a video opens with, as pure decisions.
///
/// Evaluated once per opening: <b>the result seeds the player's switches, it
/// does not pin them</b>. A user switch still replaces whatever was chosen here.
/// </summary>
public static class SubtitleChoice
{
    /// <summary>
    /// The kind of subtitle an opening starts with.
    ///
    /// With <see cref="SubtitlePriority.AiFirst"/> the live track starts whenever it
    /// can run. Otherwise an external file wins, then the embedded track, and with
    /// <see cref="SubtitlePriority.VideoFirst"/> the live track only where neither
    /// exists.
    ///
    /// <paramref name="isVideo"/> gates the live track: it needs video to run
    /// against.
    /// </summary>
    public static InitialSubtitle Initial(
        SubtitlePriority priority,
        bool liveConfigured,
        bool isVideo,
        bool hasExternal,
        bool hasEmbedded)
    {
        // Live needs both a configuration and a video; either missing rules it out under every
        // priority.
        var live = liveConfigured && isVideo;

        if (live && priority == SubtitlePriority.AiFirst)
        {
            return InitialSubtitle.Live;
        }

        // Reached under AiFirst too when live cannot run, so an external file still wins there.
        if (hasExternal)
        {
            return InitialSubtitle.External;
        }

        if (hasEmbedded)
        {
            return InitialSubtitle.Embedded;
        }

        // Only VideoFirst falls back to live here; AiFirst reaches this point only without live
        // and ends at None. Example: VideoFirst, live ready, no files gives Live.
        return live && priority == SubtitlePriority.VideoFirst
            ? InitialSubtitle.Live
            : InitialSubtitle.None;
    }

    /// <summary>
    /// Whether the playing video should keep <b>external</b> subtitles selected
    /// as its subtitle policy changes.
    ///
    /// This is a <b>negative</b> rule on purpose: the default
    /// (<see cref="SubtitlePriority.VideoFirst"/>) keeps external selected on every
    /// video. Only the explicit <see cref="SubtitlePriority.AiFirst"/> choice — and
    /// only on video with live generation configured — turns it off, so the live
    /// track is not drawn over by an external file.
    /// </summary>
    public static bool SelectsExternal(SubtitlePriority priority, bool liveConfigured, bool isVideo)
        => !(liveConfigured && isVideo && priority == SubtitlePriority.AiFirst);
}
