using System.IO;
using System.Windows;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.App.Views;

public sealed partial class PlayerView
{
    /// <summary>
    /// mpv has the current item open: position and thumbnails count from here, a held resume
    /// point is asked about, and the opening subtitle is chosen and loaded.
    /// </summary>
    private async void OnFileLoaded()
    {
        if (_closed || _mpv is null || _overlay is null || _subtitles is null || Current is not { } file)
            return;

        _loaded = true;
        _loadedAt = DateTime.UtcNow;
        var seq = _openSeq;
        var ct = _itemCts.Token;

        // The file was loaded paused at the saved position; the prompt decides and unpauses.
        if (_pendingResume is { } ask)
        {
            _pendingResume = null;
            _ = AskResume(ask.PositionMs);
        }

        if (!IsVideo)
        {
            _overlay.AudioTitle.Text = _mpv.GetString("metadata/by-key/title") ?? file.BaseName;
            _overlay.AudioArtist.Text = _mpv.GetString("metadata/by-key/artist") ?? "";
            _overlay.AudioPanel.Visibility = Visibility.Visible;
        }

        // Sidecar files are offered with video only, from the folder the queue was listed from.
        _subtitleCandidates = IsVideo
            ? SubtitleMatcher.Find(file, _siblings.Where(e => e.Kind == MediaKind.Subtitle).ToList(), _videoCount)
            : [];
        var live = Services.LiveSettings.Settings;
        var initial = SubtitleChoice.Initial(live.Priority, live.IsConfigured, IsVideo,
            _subtitleCandidates.Count > 0, _mpv.Tracks().Any(t => t.Type == "sub" && !t.External));

        try
        {
            // Under live-first the files are still added, unselected, so the menu offers them.
            if (_subtitleCandidates.Count > 0)
                await _subtitles.LoadAsync(_source, _subtitleCandidates, initial == InitialSubtitle.External, ct);
            if (seq != _openSeq || _closed || _subtitles is null)
                return;
            if (initial == InitialSubtitle.Live)
                _subtitles.SelectLive();
        }
        catch (Exception ex)
        {
            Services.Log($"subtitles {file.Name}: {ex}");
        }
    }

    /// <summary>
    /// Whether mpv's bytes come over a network: every remote source, and a local path on a share
    /// or a mapped network drive. Such reads get mpv's cache.
    /// </summary>
    private bool ReadsOverNetwork()
    {
        if (_source.Type != SourceType.Local)
            return true;
        try
        {
            var root = Path.GetPathRoot(_initial.Path);
            return !string.IsNullOrEmpty(root)
                && (root.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(root).DriveType == DriveType.Network);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            return false;
        }
    }
}
