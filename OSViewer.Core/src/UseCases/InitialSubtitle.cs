namespace OSViewer.Core.UseCases;

/// <summary>What the player's subtitle menu opens on for a video.</summary>
public enum InitialSubtitle
{
    External,
    Embedded,
    /// <summary>
    /// Live means live speech transcription rather than a subtitle track.
    /// </summary>
    Live,
    None,
}
