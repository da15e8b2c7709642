/*
 * Chooses how to start opening a file: from the beginning when nothing resumable is saved or the
 * mode is Never; otherwise jump straight there (Always) or ask.
 */
namespace OSViewer.Core.Domain;

public abstract record ResumeStart
{
    public sealed record Beginning : ResumeStart;
    public sealed record At(long PositionMs) : ResumeStart;
    public sealed record Ask(long PositionMs) : ResumeStart;

    public static ResumeStart Of(PlaybackProgress? saved, ResumeMode mode) =>
        saved is not { IsResumable: true } || mode == ResumeMode.Never
            ? new Beginning()
            : mode == ResumeMode.Always
                ? new At(saved.Position)
                : new Ask(saved.Position);
}
