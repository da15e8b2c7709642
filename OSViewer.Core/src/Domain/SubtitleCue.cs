namespace OSViewer.Core.Domain;

/// <summary>
/// One timed line of subtitle text. Rich formatting lives in
/// <see cref="SubtitleTrack.AssSource"/>; this is the plainly searchable core.
/// </summary>
public sealed record SubtitleCue(long StartMs, long EndMs, string Text);
