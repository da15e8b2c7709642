using System.Globalization;
using System.IO;
using OSViewer.App.Mpv;
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.Subtitles;

namespace OSViewer.App.Player;

/// <summary>
/// Sidecar subtitles for the player. Every candidate file is parsed, each of its tracks is
/// exported to its own file, and mpv reads that exported file. The track becomes an
/// ordinary external subtitle and every piece of mpv's own subtitle machinery keeps working.
/// <br/>
/// All command-layer traffic stays on the UI thread; parsing and file I/O run off it, and a
/// generation counter discards whatever a superseded file or track produces.
/// </summary>
public sealed class SubtitleManager
{
    private readonly MpvPlayer _mpv;
    private readonly ISubtitleLoader _loader;
    private readonly ISettingsRepository _settings;
    private readonly string _subtitleRoot;
    private readonly Action<string> _log;
    private readonly Action<Task> _trackBackground;

    private readonly List<Loaded> _external = new();
    /// <summary>
    /// Unparsed candidates, kept so a re-encoding rebuilds the export from the same file
    /// instead of asking the server to read it again.
    /// </summary>
    private readonly List<SourceFile> _sources = new();
    private string _directory = "";

    /// <summary>
    /// Bumped on every reload and by <see cref="Cleanup"/>; tasks check it between steps.
    /// </summary>
    private int _generation;
    private long _delayMs;
    private int _fileSeq;
    private AppSettings? _styled;
    private int _styledMargin = -1;

    public SubtitleManager(MpvPlayer mpv, ISubtitleLoader loader, ISettingsRepository settings,
        string subtitleRoot, Action<string> log, Action<Task> trackBackground)
    {
        _mpv = mpv;
        _loader = loader;
        _settings = settings;
        _subtitleRoot = subtitleRoot;
        _log = log;
        _trackBackground = trackBackground;
    }

    /// <summary>
    /// Whether the active subtitle is the live conversion rather than a loaded file.
    /// Published because the live session lives in the view, and both it and the file paths
    /// claim the single <c>sid</c>.
    /// </summary>
    public bool LiveSelected { get; private set; }

    public event Action<bool>? LiveSelectionChanged;

    /// <summary>
    /// The export directory of the current item. Created on first use because most videos
    /// have no subtitle at all.
    /// </summary>
    private string Directory
    {
        // The name is chosen lazily and stored by the assignment, so later reads reuse it.
        get => _directory.Length > 0 ? _directory : _directory = NewDirectory();
    }

    private string NewDirectory()
    {
        // The name is the first 12 hex characters of a new GUID.
        return Path.Combine(_subtitleRoot, Guid.NewGuid().ToString("N")[..12]);
    }

    /// <summary>
    /// Starts a new item: the previous item's subtitles are cleaned up and a fresh export
    /// directory is chosen.
    /// </summary>
    public void BeginItem()
    {
        Cleanup();
        _directory = NewDirectory();
    }

    /// <summary>
    /// Loads the current video's candidates in order, exporting and adding each.
    /// The first track overall becomes active when <paramref name="selectFirst"/> is set —
    /// the rule for automatic loading; the manual path adds with the player's own preference.
    /// </summary>
    public async Task<bool> LoadAsync(
        Source source,
        IReadOnlyList<FileEntry> candidates,
        bool selectFirst,
        CancellationToken ct)
    {
        // The generation is bumped before the lists are cleared, so any load still running for the
        // previous candidates stops at its next check and adds nothing to the new lists.
        int generation = ++_generation;
        _external.Clear();
        _sources.Clear();
        LiveSelected = false;
        foreach (var entry in candidates) _sources.Add(new SourceFile(source, entry));

        // With no candidates the state is still reset, and false means nothing was added.
        if (_sources.Count == 0) return false;
        return await AddAllAsync(_settings.Settings.SubtitleEncoding, selectFirst, generation, ct);
    }

    /// <summary>
    /// Adds a subtitle the user dragged onto the window, or handed over by double-click.
    /// It is stored among the candidates so a re-encoding still has something to read.
    /// </summary>
    public async Task<bool> AddLocalFileAsync(string path, CancellationToken ct)
    {
        SourceFile source;
        try
        {
            var info = new FileInfo(path);
            // Reading Length throws for a missing file, so a bad drop is logged here.
            var entry = new FileEntry(info.Name, info.FullName, false,
                info.Length, 0, null, false, 0);
            source = new SourceFile(Source.Local, entry);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            _log("subtitle " + path + ": " + e.Message);
            return false;
        }

        // This deliberately does not bump the generation, so a dropped file can join a load that
        // is still running; it is kept as a candidate only if no reload or cleanup happened
        // meanwhile.
        int generation = _generation;
        var added = await AddFileAsync(source, _settings.Settings.SubtitleEncoding, true, generation, ct);
        if (added && generation == _generation) _sources.Add(source);
        return added;
    }

    /// <summary>Rebuilds every loaded track from source with the chosen encoding.</summary>
    public async Task ReloadAsync(string encoding, CancellationToken ct)
    {
        // The selection is captured before the tracks are removed, since the removal invalidates
        // their ids.
        var selected = SelectedExternal();
        int generation = ++_generation;

        // All removals are started first and then awaited together; _external is cleared before
        // the await so nothing refers to the dying ids.
        var removals = _external.Select(loaded =>
            _mpv.CommandAsyncAwait("sub-remove", loaded.TrackId.ToString(CultureInfo.InvariantCulture))).ToList();
        _external.Clear();
        await Task.WhenAll(removals);
        if (generation != _generation) return;

        await AddAllAsync(encoding, false, generation, ct);

        // Same file with the same tracks, but the ids are new because the tracks are.
        if (selected is not null && generation == _generation)
        {
            // The match is by file path and track index, falling back to the first loaded track
            // when that track is gone after re-parsing.
            var match = _external.FirstOrDefault(e =>
                e.File?.Path == selected.File?.Path && e.Index == selected.Index) ?? _external.FirstOrDefault();
            if (match is not null) Select(match.TrackId);
        }
    }

    /// <summary>
    /// Adds every candidate, one at a time and in order. Only the first file that
    /// contributes a track may select it.
    /// </summary>
    private async Task<bool> AddAllAsync(string encoding, bool selectFirst, int generation, CancellationToken ct)
    {
        bool select = selectFirst;
        // This iterates over a snapshot because a dropped file can be appended to _sources while
        // this loop is awaiting.
        foreach (var source in _sources.ToList())
        {
            if (generation != _generation) return false;
            if (await AddFileAsync(source, encoding, select, generation, ct)) select = false;
        }
        return _external.Count > 0;
    }

    /// <summary>
    /// Loads one file, exporting and adding each of its tracks in order. Returns whether
    /// this file contributed anything, so a later file keeps its no-select rule.
    /// </summary>
    private async Task<bool> AddFileAsync(SourceFile source, string encoding, bool select, int generation, CancellationToken ct)
    {
        var file = source.File;
        IReadOnlyList<OSViewer.Core.Domain.SubtitleTrack> tracks;
        try
        {
            // The bytes are read only once per candidate; a reload with another encoding parses
            // the cached bytes again.
            source.Bytes ??= await _loader.ReadBytesAsync(source.Source, file, ct);
            var bytes = source.Bytes;
            // Parsing is pure CPU work: offloaded so the window stays responsive.
            tracks = await Task.Run(() => _loader.Parse(bytes, file, encoding), ct);
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception e)
        {
            _log("subtitle " + file.Name + ": " + e.Message);
            return false;
        }

        // A file with no tracks returns false, so the next file still gets to select.
        if (generation != _generation || tracks.Count == 0) return false;

        var directory = Directory;
        bool added = false;
        for (int index = 0; index < tracks.Count; index++)
        {
            var track = tracks[index];
            if (generation != _generation) return added;

            // _fileSeq never resets, so names stay unique across reloads into the same directory;
            // for example, the 7th export is "07-…" and the 123rd is "123-…".
            string name = $"{++_fileSeq:00}-{file.BaseName}";
            string path;
            try
            {
                path = await Task.Run(() => SubtitleExport.Write(track, directory, name), ct);
            }
            catch (OperationCanceledException) { return added; }
            catch (Exception e)
            {
                _log($"subtitle export {file.Name}#{index}: {e.Message}");
                // A track that fails to export is skipped; the file's other tracks still go in.
                continue;
            }

            // If the export directory was replaced, this deletes the whole orphaned directory;
            // otherwise it deletes only this file.
            if (generation != _generation)
            {
                // Superseded mid-export: nothing references the file yet and nothing ever
                // may once the export directory has been replaced.
                DeleteLater(directory != _directory ? directory : null, path);
                return added;
            }

            // Only the first track this file actually adds is selected; later tracks and later
            // files use "auto".
            string flag = select && !added ? "select" : "auto";
            if (await _mpv.CommandAsyncAwait("sub-add", path, flag, track.Label, track.Language ?? ""))
            {
                // The new id is the track-list entry for the file just added, which is the
                // last one with that path.
                if (generation != _generation) return added;
                // The path is compared case-insensitively, as mpv may report it with different
                // casing. If no id is found, the track is neither recorded nor counted as added.
                long? trackId = _mpv.Tracks()
                    .LastOrDefault(t => t.Type == "sub"
                        && string.Equals(t.ExternalFilename, path, StringComparison.OrdinalIgnoreCase))
                    ?.Id;
                if (trackId is long id)
                {
                    _external.Add(new Loaded(file, index, track.Label, path, id));
                    added = true;
                }
            }
        }

        // A selected file track replaces the live subtitle.
        if (added && select) SetLive(false);
        return added;
    }

    /// <summary>
    /// The popup's options: off, every attached external, whatever the file holds embedded,
    /// and the live subtitle when <paramref name="liveAvailable"/>. The current entry is its
    /// index, and it is the off entry when nothing is selected at all.
    /// </summary>
    public (IReadOnlyList<Option> Options, int Current) Options(bool liveAvailable)
    {
        var tracks = _mpv.Tracks().Where(t => t.Type == "sub").ToList();
        var options = new List<Option> { new Option.Off(Loc.Get("player_subtitles_off")) };
        int current = 0;

        foreach (var loaded in _external)
        {
            // Only tracks mpv reports count as attached; one missing here was never loaded.
            var track = tracks.FirstOrDefault(t => t.Id == loaded.TrackId);
            if (track is null) continue;
            // The live selection wins over whatever mpv marks as selected, so mpv's sid is ignored
            // while live is on.
            if (track.Selected && !LiveSelected) current = options.Count;
            options.Add(new Option.External(loaded.Label, loaded.TrackId, loaded.File!, loaded.Index));
        }

        // Everything mpv lists that this class did not load is treated as "other", including
        // external files mpv attached itself; only non-external ones get the embedded prefix.
        var ours = _external.Select(e => e.TrackId).ToHashSet();
        int ordinal = 0;
        foreach (var track in tracks.Where(t => !ours.Contains(t.Id)))
        {
            // The ordinal counts only these other tracks and starts at 1.
            ordinal++;
            if (track.Selected && !LiveSelected) current = options.Count;
            string label = track.External
                ? TrackLabels.Of(track, ordinal)
                : Loc.Format("player_subtitle_embedded", TrackLabels.Of(track, ordinal));
            options.Add(new Option.Embedded(label, track.Id));
        }

        if (liveAvailable)
        {
            // Live is appended last, so when it is selected it is always the current entry.
            if (LiveSelected) current = options.Count;
            options.Add(new Option.Live(Loc.Get("live_subtitles_option")));
        }
        return (options, current);
    }

    /// <summary>Applies a popup choice.</summary>
    public void Choose(Option option)
    {
        switch (option)
        {
            case Option.Off:
                _mpv.Set("sid", "no");
                SetLive(false);
                break;
            case Option.External ext:
                Select(ext.TrackId);
                break;
            case Option.Embedded emb:
                Select(emb.TrackId);
                break;
            case Option.Live:
                // No mpv track: the live subtitle is drawn outside mpv.
                _mpv.Set("sid", "no");
                SetLive(true);
                break;
        }
    }

    private void Select(long trackId)
    {
        _mpv.Set("sid", trackId.ToString(CultureInfo.InvariantCulture));
        SetLive(false);
    }

    private void SetLive(bool on)
    {
        // The event fires only on an actual change, so repeated calls are silent.
        if (LiveSelected == on) return;
        LiveSelected = on;
        LiveSelectionChanged?.Invoke(on);
    }

    /// <summary>
    /// Switches to the live subtitle without a menu click — the header button and the
    /// subtitle key.
    /// </summary>
    public void SelectLive()
    {
        // The label is unused; only the option's type matters to Choose.
        Choose(new Option.Live(""));
    }

    /// <summary>Whether any subtitle is selected — the condition for showing a secondary one.</summary>
    public bool HasActive
    {
        get
        {
            if (LiveSelected) return true;
            var sid = _mpv.GetString("sid");
            // A null sid, "no" and "auto" all count as no explicit selection.
            return sid is not null and not "no" and not "auto";
        }
    }

    private Loaded? SelectedExternal()
    {
        var sid = _mpv.GetLong("sid");
        return sid is null ? null : _external.FirstOrDefault(e => e.TrackId == sid);
    }

    // — timing and style ——————————————————————————————————————————————————

    /// <summary>Subtitle delay in milliseconds. Positive shows the subtitle later.</summary>
    public long DelayMs
    {
        get => _delayMs;
        set
        {
            _delayMs = value;
            // mpv takes seconds; for example, 1500 ms becomes 1.5.
            _mpv.Set("sub-delay", value / 1000.0);
        }
    }

    /// <summary>
    /// Aligns the stored delay with a saved value without sending it to mpv; the caller
    /// owns applying the mpv value itself.
    /// </summary>
    public void ResetDelay(long delayMs)
    {
        _delayMs = delayMs;
    }

    /// <summary>
    /// Applies the subtitle style. When the same settings object comes back, only the
    /// vertical margin is re-sent, and only if it changed.
    /// </summary>
    public void ApplyStyle(AppSettings s, double liftFraction)
    {
        int marginY = MarginY(s, liftFraction);
        // The comparison is by reference: a new settings object with the same contents still
        // re-sends the full style.
        if (ReferenceEquals(s, _styled))
        {
            if (marginY == _styledMargin) return;
            _styledMargin = marginY;
            _mpv.Set("sub-margin-y", marginY.ToString(CultureInfo.InvariantCulture));
            return;
        }

        _styled = s;
        _styledMargin = marginY;
        _mpv.Set("sub-scale", s.SubtitleScale);
        _mpv.Set("sub-color", ArgbToMpv(s.SubtitleColor));
        _mpv.Set("sub-bold", true);
        _mpv.Set("sub-border-color", "#FF000000");
        _mpv.Set("sub-border-size", s.SubtitleBorder);
        _mpv.Set("sub-shadow-offset", s.SubtitleBackground ? 0.0 : 1.0);
        if (s.SubtitleBackground)
        {
            // If mpv rejects "background-box", "opaque-box" is tried instead.
            if (!_mpv.Set("sub-border-style", "background-box")) _mpv.Set("sub-border-style", "opaque-box");
            _mpv.Set("sub-back-color", "#99000000");
        }
        else
        {
            _mpv.Set("sub-border-style", "outline-and-shadow");
            _mpv.Set("sub-back-color", "#00000000");
        }
        _mpv.Set("sub-font", string.IsNullOrWhiteSpace(s.SubtitleFont) ? "Malgun Gothic" : s.SubtitleFont);
        _mpv.Set("sub-align-y", s.SubtitlePosition == SubtitlePosition.Top ? "top" : "bottom");
        _mpv.Set("sub-margin-y", marginY.ToString(CultureInfo.InvariantCulture));

        // "scale" keeps the file's ASS styling; "force" applies the style set above.
        _mpv.Set("sub-ass-override", s.KeepAssStyle ? "scale" : "force");
        _mpv.Set("sub-ass-force-margins", true);
    }

    /// <summary>
    /// <c>SubtitleMargin</c> is a floor: the default lift for bottom subtitles can never
    /// drive the gap below it, while a larger value is the user's to keep.
    /// </summary>
    public static int MarginY(AppSettings s, double liftFraction)
    {
        // For example, a liftFraction of 0.05 gives round(36.0) = 36, so a margin of 20 becomes 36
        // and a margin of 50 stays 50. Top subtitles use the margin alone.
        int lift = s.SubtitlePosition == SubtitlePosition.Bottom
            ? (int)Math.Round(liftFraction * 720.0)
            : 0;
        return Math.Max(s.SubtitleMargin, lift);
    }

    /// <summary>ARGB -&gt; <c>#AARRGGBB</c>.</summary>
    public static string ArgbToMpv(uint argb)
    {
        // For example, 0xFFFFFF00 becomes "#FFFFFF00".
        return "#" + argb.ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Forgets the current item's subtitles and removes its export directory in the
    /// background.
    /// </summary>
    public void Cleanup()
    {
        // Bumping the generation makes every in-flight load stop without touching mpv or the
        // lists. Clearing _directory makes the next export pick a fresh directory.
        _generation++;
        string directory = _directory;
        _directory = "";
        _external.Clear();
        _sources.Clear();
        LiveSelected = false;
        // No directory name means nothing was ever exported for this item.
        if (string.IsNullOrEmpty(directory)) return;
        DeleteLater(directory, null);
    }

    /// <summary>
    /// Deletes a file and/or a directory in the background, ignoring files that cannot be
    /// removed.
    /// </summary>
    private void DeleteLater(string? directory, string? file)
    {
        _trackBackground(Task.Run(() =>
        {
            try
            {
                // The file is removed first so that a lone superseded export goes even when no
                // directory is given.
                if (file is not null && System.IO.File.Exists(file)) System.IO.File.Delete(file);
                if (directory is not null && System.IO.Directory.Exists(directory))
                    System.IO.Directory.Delete(directory, true);
            }
            // A file still in use is left behind rather than failing.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }));
    }

    public abstract record Option(string Label)
    {
        public sealed record Off(string Label) : Option(Label);
        public sealed record External(string Label, long TrackId, FileEntry File, int Index) : Option(Label);
        public sealed record Embedded(string Label, long TrackId) : Option(Label);
        public sealed record Live(string Label) : Option(Label);
    }

    private sealed record Loaded(FileEntry? File, int Index, string Label, string Path, long TrackId);

    /// <summary>
    /// A candidate together with the source it was read from and, once read, its bytes —
    /// so a re-encoding never asks the server twice.
    /// </summary>
    private sealed class SourceFile
    {
        public Source Source { get; }
        public FileEntry File { get; }
        public byte[]? Bytes { get; set; }

        public SourceFile(Source source, FileEntry file)
        {
            Source = source;
            File = file;
        }
    }
}
