using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.UseCases;

/// <summary>
/// Everything the player needs to open a file, gathered once and off the calling
/// thread.
///
/// Settings are read once, and the provider, progress and view-state ports are
/// each asked once, instead of every property of the player asking on its own.
/// </summary>
public sealed record PlaybackStart(
    string? LocalPath,
    ResumeStart Resume,
    long SubtitleOffsetMs,
    VideoDecoder Decoder,
    int Rotation,
    bool UsesHardware)
{
    /// <summary>
    /// Milliseconds to jump to before the first frame, or 0 to start at the
    /// beginning.
    /// </summary>
    public long StartMs => Resume switch
    {
        ResumeStart.At at => at.PositionMs,
        ResumeStart.Ask ask => ask.PositionMs,
        _ => 0,
    };

    /// <summary>
    /// If ct is already cancelled, Task.Run returns a cancelled task without running Load.
    /// </summary>
    public static Task<PlaybackStart> LoadAsync(
        IFileSystemProvider fileSystems,
        IProgressRepository progress,
        IViewStateRepository viewState,
        ISettingsRepository settings,
        Source source,
        FileEntry file,
        CancellationToken ct = default)
        => Task.Run(() => Load(fileSystems, progress, viewState, settings, source, file, ct), ct);

    internal static PlaybackStart Load(
        IFileSystemProvider fileSystems,
        IProgressRepository progress,
        IViewStateRepository viewState,
        ISettingsRepository settings,
        Source source,
        FileEntry file,
        CancellationToken ct)
    {
        // One read, not one per property below.
        var current = settings.Settings;

        var localPath = fileSystems.Get(source).LocalPath(file);
        // Checked after the provider call, so a cancelled open does no repository reads.
        ct.ThrowIfCancellationRequested();

        var saved = progress.Get(source.Id, file.Path);
        var decoder = viewState.Decoder(source.Id, file.Path);
        // Only video asks for a rotation; every other kind starts at 0.
        var rotation = file.Kind == MediaKind.Video ? viewState.Rotation(source.Id, file.Path) : 0;
        ct.ThrowIfCancellationRequested();

        // saved is null when the file has no progress: the offset falls back to 0, and null is
        // handed to ResumeStart.Of as is.
        return new PlaybackStart(
            localPath,
            ResumeStart.Of(saved, current.ResumeMode),
            saved?.SubtitleOffsetMs ?? 0L,
            decoder,
            rotation,
            VideoDecoders.UsesHardware(decoder, current.HardwareDecoding));
    }
}
