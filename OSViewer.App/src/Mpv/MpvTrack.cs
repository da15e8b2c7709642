namespace OSViewer.App.Mpv;

/// <summary>One row of mpv's <c>track-list</c>. Type is "video", "audio" or "sub".</summary>
public sealed record MpvTrack(long Id, string Type, string? Title, string? Lang, string? Codec,
    bool External, bool Selected, string? ExternalFilename);
