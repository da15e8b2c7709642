/*
 * Holds a saved playback position for one file along with its parent folder, so both can be
 * rebuilt as FileEntry values. Record creates entries, refusing unknown durations and short audio.
 * IsResumable decides whether resuming is offered at all.
 */
namespace OSViewer.Core.Domain;

using System;
using static MediaKinds;

public sealed record PlaybackProgress(long SourceId,
    string Path,
    string Name,
    string ParentPath,
    string ParentName,
    MediaKind Kind,
    long Position,
    long Duration,
    long UpdatedAt,
    long Size = -1L,
    string? MimeType = null,
    long SubtitleOffsetMs = 0L)
{
    public const double FinishedFraction = 0.95;
    public const long MinResumeMs = 10_000L;
    public const long MinRecordedAudioMs = 10 * 60_000L;

    /// <summary>
    /// A zero or negative duration gives 0. For example, 30000 of 60000 gives 0.5, and any
    /// overshoot clamps to 1.
    /// </summary>
    public double Fraction => Duration <= 0 ? 0.0 : Math.Clamp((double)Position / Duration, 0.0, 1.0);

    public FileEntry File => new (Name, Path, false, Size, 0, MimeType: MimeType);
    public FileEntry Parent => new (ParentName, ParentPath, true);

    /// <summary>
    /// Playable kinds need at least 10 s of progress; other kinds need only a position of 1.
    /// </summary>
    public bool IsResumable => Fraction < FinishedFraction && Position >= (IsPlayable(Kind) ? MinResumeMs : 1);

    public static PlaybackProgress? Record(long sourceId,
        FileEntry directory,
        FileEntry file,
        long position,
        long duration,
        MediaKind? kind = null,
        bool finished = false,
        long subtitleOffsetMs = 0L)
    {
        var k = kind ?? file.Kind;

        // Audio under ten minutes is not recorded, so short tracks never get resume entries.
        if (duration <= 0 || (k == MediaKind.Audio && duration < MinRecordedAudioMs)) return null;

        return new PlaybackProgress(sourceId,
            file.Path,
            file.Name,
            directory.Path,
            directory.Name,
            k,
            finished ? duration : position,
            duration,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            file.Size,
            file.MimeType,
            subtitleOffsetMs);
    }
}
