/*
 * Plays a queue of media files with libmpv, which draws into a native child window while a
 * separate overlay window carries the controls, dialogs and on-screen messages. OnLoaded builds
 * the playlist, the player and the overlay, then Open loads one item at a time. mpv raises its
 * events on its own thread; each one is checked against the expected path, the playlist entry id
 * and the open sequence number before being posted to the dispatcher. A timer updates the position
 * display, feeds live captions and saves progress. Keys and menus become mpv property sets and
 * commands, and OnClosed saves state and disposes mpv off the UI thread.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OSViewer.Ai;
using OSViewer.App.Mpv;
using OSViewer.App.Player;
using OSViewer.App.Services;
using OSViewer.App.Windows;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.App.Views;

/// <summary>
/// The player: libmpv renders into a native child window below a control overlay.
/// Owns the window chrome (fullscreen, topmost, picture-in-picture) while a file plays.
/// </summary>
public sealed partial class PlayerView : UserControl, IPage
{
    /// <summary>How long a run of seek steps waits after the last one before committing.</summary>
    private static readonly TimeSpan SeekCommitDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// OnTick saves progress once more than this has passed since _lastSave while playing; every
    /// SaveProgress call resets _lastSave, so a pause or item change also restarts the interval.
    /// </summary>
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The tick rate used while anything on screen or in the caption feed needs a fresh position;
    /// UpdateTickRate chooses between this and the idle rate.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Used when paused with hidden controls and nothing pending, so an idle player wakes once a
    /// second instead of ten times.
    /// </summary>
    private static readonly TimeSpan IdleTickInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The source, folder and first file come from the caller and stay fixed for the life of the
    /// view.
    /// </summary>
    private readonly Source _source;
    private readonly FileEntry _directory;
    private readonly FileEntry _initial;
    /// <summary>
    /// Replaced by the playlist's folder listing once it loads, and handed to Opener when an item
    /// this player cannot play is reached.
    /// </summary>
    private IReadOnlyList<FileEntry> _siblings;
    /// <summary>
    /// The video host is its first child; ShowFatal adds a message above it.
    /// </summary>
    private readonly Grid _root = new() { Background = Brushes.Black };
    private readonly VideoHost _videoHost = new();

    private MpvPlayer? _mpv;
    private PlayerOverlay? _overlay;
    private SubtitleManager? _subtitles;
    private LiveSubtitleFeeder? _live;             // non-null only while "Generate live" is the subtitle

    /// <summary>
    /// Filled from the loaded playlist; _index points into it and Current reads from it.
    /// </summary>
    private IReadOnlyList<FileEntry> _items = [];  // playable siblings, for next/previous
    private IReadOnlyList<FileEntry> _subtitleCandidates = [];
    private int _videoCount;                       // how many of the play queue are videos — the rest are audio
    /// <summary>
    /// -1 means nothing is open yet, so Current is null until the first Open.
    /// </summary>
    private int _index = -1;
    private string? _url;                          // what mpv is loading: a file path or a loopback URL
    private string? _localPath;                    // non-null when playing a local file directly
    private string? _streamUrl;                    // registration key while a device file is served through this process
    /// <summary>
    /// Cancelled and replaced on every Open and cancelled on close; its token goes to the
    /// playback-start load, subtitle reloads and added subtitle files.
    /// </summary>
    private CancellationTokenSource _itemCts = new();
    private int _openSeq;                          // bumped per open: a stale open must not touch the current one
    /// <summary>
    /// Held as an int so it can be read and written with Volatile from both threads: 0 from each
    /// Open until mpv reports that the expected file has loaded, then 1.
    /// </summary>
    private int _acceptPosition;                   // whether mpv's time-pos belongs to the current file
    /// <summary>
    /// Null means no load is armed, so StartFile and FileLoaded events are ignored.
    /// </summary>
    private volatile string? _expectedUrl;         // the path the current loadfile is expected to report
    /// <summary>
    /// Read and written with Interlocked because the event thread sets it and EndFile compares
    /// against it.
    /// </summary>
    private long _expectedEntryId = -1;            // mpv's playlist entry id for the current load
    /// <summary>
    /// Copied from _openSeq just before loadfile; native handlers capture it so the dispatcher can
    /// drop events meant for an older open.
    /// </summary>
    private int _loadSeq;                          // the open a native event belongs to

    // Playback state. The position is written by the event thread and read by the UI thread;
    // it is a double, so it is stored as its bits in a 64-bit slot.
    private long _positionBits;
    /// <summary>
    /// Duration and the flags below are touched only on the UI thread, through OnProperty and Open.
    /// </summary>
    private double _durationSec;
    private bool _paused;
    private bool _eof;
    private bool _buffering;
    private bool _loaded;
    /// <summary>
    /// Compared with the current time by CaptureThumbnail to know how long the file has been
    /// loaded.
    /// </summary>
    private DateTime _loadedAt;

    /// <summary>
    /// The target of a run of seek steps not yet sent to mpv; OnTick shows it instead of the real
    /// position and SeekBy adds the next step to it.
    /// </summary>
    private long? _pendingSeekMs;
    private int _seekRepeat;       // consecutive steps before a seek is committed
    /// <summary>
    /// Restarted by every step and stopped in its own handler, so it fires once, after 450 ms with
    /// no further step.
    /// </summary>
    private readonly DispatcherTimer _seekCommit = new() { Interval = SeekCommitDelay };
    private readonly DispatcherTimer _tick = new() { Interval = TickInterval };

    /// <summary>
    /// MinValue makes the first tick eligible to save straight away.
    /// </summary>
    private DateTime _lastSave = DateTime.MinValue;
    private bool _syncMode;                        // the subtitle OSD is showing a sync hint, not the time
    private bool _closed;
    private IDisposable? _awake;

    /// <summary>
    /// The last bounds given to the overlay; setting it to Rect.Empty forces the next TrackOverlay
    /// to send them again.
    /// </summary>
    private Rect _tracked;
    /// <summary>
    /// Kept apart from _tracked so a pure move does not restyle subtitles but a resize does.
    /// </summary>
    private Size _trackedSize;

    private ResumeStart.Ask? _pendingResume;       // waiting for the resume dialog

    /// <summary>
    /// Reset by each Open so that a timeout or network error is shown once per item.
    /// </summary>
    private bool _liveErrorShown;

    private string _warmthFilter = "";             // the video filter currently installed, or "" for none
    private bool _pictureBusy;                     // a filter command is in the pipe right now
    private bool _pictureDirty;                    // sliders moved while it was — re-apply with the latest values

    private static AppServices Services => App.Services;
    private static MainWindow Window => Opener.Window;

    /// <param name="siblings">The current playlist — just this file when it plays alone.</param>
    public PlayerView(Source source, FileEntry directory, FileEntry file, IReadOnlyList<FileEntry> siblings)
    {
        _source = source;
        _directory = directory;
        _initial = file;
        _siblings = siblings;

        // Lets the view take keyboard focus.
        Focusable = true;

        Content = _root;
        // The video host is added before anything else, so a fatal message added later sits above
        // it.
        _root.Children.Add(_videoHost);

        // Stopping first makes the timer one-shot: one commit per run of steps.
        _seekCommit.Tick += (_, _) => { _seekCommit.Stop(); CommitSeek(); };
        _tick.Tick += (_, _) => OnTick();

        Loaded += OnLoaded;
        // Any size change moves the overlay with the view.
        SizeChanged += (_, _) => TrackOverlay();
    }

    /// <summary>True while the seek bar is being dragged.</summary>
    public bool IsScrubbing { get; private set; }

    /// <summary>True once a loaded file is paused.</summary>
    public bool IsPausedForUser => _paused && _loaded;

    /// <summary>True while the window is a picture-in-picture window.</summary>
    public bool IsPip => Window.IsPip;

    /// <summary>
    /// Null whenever _index is outside the list, including -1 before the first Open.
    /// </summary>
    private FileEntry? Current => _index >= 0 && _index < _items.Count ? _items[_index] : null;
    /// <summary>
    /// False when nothing is current, so video-only menus and keep-awake stay off.
    /// </summary>
    private bool IsVideo => Current is { Kind: MediaKind.Video };

    /// <summary>The playback position in seconds — written by the event thread, read anywhere.</summary>
    private double PositionSec
    {
        // The double is moved as its 64-bit pattern through Volatile.Read and Volatile.Write on a
        // long, so a reader on one thread sees a whole value written on another.
        get => BitConverter.Int64BitsToDouble(Volatile.Read(in _positionBits));
        set => Volatile.Write(ref _positionBits, BitConverter.DoubleToInt64Bits(value));
    }

    /// <summary>
    /// The cast truncates toward zero: 12.3456 s becomes 12345 ms.
    /// </summary>
    private long PositionMs => (long)(PositionSec * 1000);

    // ------------------------------------------------------------------ lifecycle

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_mpv is not null)
            return;                                // Loaded can fire again after a detach/attach

        // Any failure while building shows a fatal message instead of the player.
        try
        {
            // A video plays with every other video in the folder queued, so next/previous walks
            // that list. An audio file queues audio only.
            var playlist = await ViewerPlaylist.LoadAsync(Services.FileSystems, _source, _directory, _initial, _itemCts.Token);
            // The playlist replaces the siblings passed to the constructor and decides which items
            // next and previous walk.
            _siblings = playlist.Directory;
            _items = playlist.Files;
            _videoCount = playlist.VideoCount;

            // The player and overlay are only assigned at the end: a view closed during the
            // await above must not find them half built.
            var mpv = CreatePlayer();
            // The overlay is built against the main window, which it follows as a separate window.
            var overlay = new PlayerOverlay(this, Window);
            // Showing or hiding the controls changes how far subtitles must be lifted and whether
            // the tick can go idle.
            overlay.ControlsVisibilityChanged += () => { ApplySubtitleStyle(); UpdateTickRate(); };

            _subtitles = new SubtitleManager(mpv, Services.Subtitles, Services.Settings, Services.SubtitleDirectory,
                Services.Log, Services.TrackBackground);
            // The handler is posted to the dispatcher, so OnLiveSelectionChanged always runs on
            // the UI thread whichever thread raises it.
            _subtitles.LiveSelectionChanged += _ => Dispatcher.BeginInvoke(OnLiveSelectionChanged);

            // These window and settings handlers are removed again in OnClosed.
            Window.LocationChanged += OnWindowMoved;
            Window.StateChanged += OnWindowMoved;
            Window.DisplayModeChanged += OnDisplayModeChanged;
            Window.Activated += OnWindowActivated;
            Services.Settings.Changed += OnSettingsChanged;
            _mpv = mpv;
            _overlay = overlay;
            // Places the overlay over the view now that it exists.
            TrackOverlay();
            // The window showed this page before the overlay existed, so that OnShown found nothing.
            if (ReferenceEquals(Window.CurrentPage, this))
                OnShown();

            // The player and overlay are built even for an empty playlist, so the message appears
            // in the same layout.
            if (_items.Count == 0)
            {
                ShowFatal(Loc.Get("player_error_no_media"));
                return;
            }

            // Starts at the position of the opened file within the playlist.
            Open(playlist.FileIndex);
        }
        catch (Exception ex)
        {
            Services.Log($"player: {ex}");
            // The exception message is passed through Redact before it is shown.
            ShowFatal(Loc.Get("player_error_generic") + "\n(" + Services.Redact(ex.Message) + ")");
        }
    }

    private MpvPlayer CreatePlayer()
    {
        // Settings are read once here; later changes reach the player through OnSettingsChanged
        // and the menus.
        var settings = Services.Settings.Settings;
        var languages = PreferredLanguages();

        // Starts from the shared hardening options; each key set below replaces an entry of the
        // same name.
        var options = new Dictionary<string, string>(MpvDefaults.Hardening)
        {
            ["wid"] = _videoHost.VideoHandle.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture),

            ["osd-level"] = "0",
            ["input-vo-keyboard"] = "no",
            ["input-cursor"] = "no",
            ["cursor-autohide"] = "no",
            ["keep-open"] = "yes",
            ["idle"] = "yes",
            ["force-window"] = "yes",

            ["hwdec"] = MpvDefaults.Hwdec(VideoDecoder.Auto, settings.HardwareDecoding),

            ["sub-auto"] = "no",                       // our SubtitleManager owns the subtitle tracks
            ["sub-font-size"] = "38",
            ["slang"] = languages,
            ["alang"] = languages,
            ["subs-fallback"] = "default",

            ["volume-max"] = "130",
            ["volume"] = settings.Volume.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["cache"] = ReadsOverNetwork() ? "yes" : "auto",
            ["demuxer-max-bytes"] = "256MiB",
            ["demuxer-max-back-bytes"] = "64MiB",
            ["network-timeout"] = "30",
            ["user-agent"] = "OSViewer",
            ["screenshot-directory"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            ["background-color"] = "#000000",
        };

        // mpv messages at warn level and above are forwarded to the Log handler registered below.
        var mpv = new MpvPlayer(options, "warn", Services.Log);

        // Each observed property is reported through PropertyChanged with a value in the given
        // format.
        mpv.Observe("time-pos", MpvNative.Format.Double);
        mpv.Observe("duration", MpvNative.Format.Double);
        mpv.Observe("pause", MpvNative.Format.Flag);
        mpv.Observe("eof-reached", MpvNative.Format.Flag);
        mpv.Observe("paused-for-cache", MpvNative.Format.Flag);
        mpv.Observe("mute", MpvNative.Format.Flag);
        mpv.Observe("volume", MpvNative.Format.Double);
        mpv.Observe("osd-width", MpvNative.Format.Double);
        mpv.Observe("osd-height", MpvNative.Format.Double);

        // Runs on mpv's event thread, not the dispatcher.
        mpv.PropertyChanged += (name, value) =>
        {
            // Native events run on mpv's own event thread: keep position writes off the UI thread.
            if (name == "time-pos")
            {
                // Position is stored only while the gate is open, so a late time-pos from the
                // previous file cannot overwrite the start position Open set for the next one.
                if (value is double seconds && Volatile.Read(in _acceptPosition) != 0)
                    PositionSec = seconds;
                return;
            }

            // This decides nothing, and it arrives every frame.
            if (name is "osd-width" or "osd-height")
                return;

            // Every other observed property is handled on the UI thread by OnProperty.
            Dispatcher.BeginInvoke(() => OnProperty(name, value));
        };

        // Records the playlist entry id of the load Open armed; an empty path is accepted as well
        // as one equal to the expected path.
        mpv.StartFile += entryId =>
        {
            // Read once so the test and the comparison use the same value even if Open changes it
            // meanwhile.
            var expected = _expectedUrl;
            if (expected is null)
                return;
            var path = mpv.GetString("path");
            if (string.IsNullOrEmpty(path) || path == expected)
                Interlocked.Exchange(ref _expectedEntryId, entryId);
        };

        // Only a loaded file whose path equals the expected one counts; anything else is a file
        // being left behind.
        mpv.FileLoaded += () =>
        {
            var expected = _expectedUrl;
            if (expected is null || mpv.GetString("path") != expected)
                return;
            // From here time-pos updates are stored again.
            Volatile.Write(ref _acceptPosition, 1);
            // Captured on the event thread; the posted handler runs OnFileLoaded only if no newer
            // Open has started by the time it runs.
            var loadSeq = Volatile.Read(in _loadSeq);
            Dispatcher.BeginInvoke(() =>
            {
                if (loadSeq == _openSeq)
                    OnFileLoaded();
            });
        };

        // End events are matched by entry id; once Open has reset the id to -1, an end for the
        // entry being left does not match.
        mpv.EndFile += (reason, error, entryId) =>
        {
            if (entryId != Interlocked.Read(ref _expectedEntryId))
                return;
            // Same stale-open check as FileLoaded: the sequence is captured now and compared on
            // the dispatcher.
            var loadSeq = Volatile.Read(in _loadSeq);
            Dispatcher.BeginInvoke(() =>
            {
                if (loadSeq == _openSeq)
                    OnEndFile(reason, error);
            });
        };

        // Playback restarting after a load or seek clears the buffering state and spinner.
        mpv.PlaybackRestart += () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                _buffering = false;
                if (_overlay is not null)
                    _overlay.Buffering.Visibility = Visibility.Collapsed;
            });
        };

        // mpv's own log lines go into the application log with their prefix and level.
        mpv.Log += (prefix, level, text) => Services.Log($"mpv[{prefix}] {level}: {text}");

        return mpv;
    }

    /// <summary>
    /// The subtitle and audio language preferences in order: the system UI language in its
    /// two- and three-letter spellings, then English.
    /// </summary>
    private static string PreferredLanguages()
    {
        // Example: an English system culture gives "en", "eng", then "en", "eng" again; Distinct
        // leaves "en,eng".
        var culture = Loc.SystemCulture;
        var names = new List<string> { culture.TwoLetterISOLanguageName, culture.ThreeLetterISOLanguageName };
        if (culture.TwoLetterISOLanguageName == "ko")
            names.Add("kor");
        names.AddRange(["en", "eng"]);
        // The comma-joined list is what the slang and alang options expect.
        return string.Join(',', names.Distinct());
    }

    // ------------------------------------------------------------------ IPage

    public void OnShown()
    {
        // Does nothing before OnLoaded has built the overlay or after close; OnLoaded calls this
        // itself once the overlay exists.
        if (_overlay is null || _closed)
            return;
        _overlay.Show();
        TrackOverlay();
        // The tick only runs while the page is shown.
        _tick.Start();
    }

    public void OnHidden()
    {
        // Hides the overlay window and stops the tick while another page is in front.
        _overlay?.Hide();
        _tick.Stop();
        // Backgrounding pauses; the user's own pause is kept.
        if (!_paused)
            _mpv?.Set("pause", true);
    }

    public void OnClosed()
    {
        // Safe to call twice; the second call returns at once.
        if (_closed)
            return;
        _closed = true;

        Window.Title = "OSViewer";

        // Volume is read while mpv still exists; without a player the stored setting is kept.
        var volume = (int)Math.Round(_mpv?.GetDouble("volume") ?? Services.Settings.Settings.Volume);

        // Progress and the thumbnail are taken before teardown because both need _mpv and a loaded
        // file; passing true pauses before the capture.
        SaveProgress();
        var thumbnail = CaptureThumbnail(true);

        // Cancels any playback-start load, subtitle reload or subtitle file add still running for
        // the current item.
        _itemCts.Cancel();
        _tick.Stop();
        _seekCommit.Stop();
        // Releases the keep-awake request, if held.
        KeepAwake(false);

        Window.LocationChanged -= OnWindowMoved;
        Window.StateChanged -= OnWindowMoved;
        Window.DisplayModeChanged -= OnDisplayModeChanged;
        Window.Activated -= OnWindowActivated;
        Services.Settings.Changed -= OnSettingsChanged;

        // Leaves picture-in-picture and fullscreen so the window goes back to its normal state for
        // the next page.
        if (Window.IsPip)
            Window.SetPip(false);
        if (Window.IsFullscreen)
            Window.SetFullscreen(false);

        // The overlay is closed and cleared so later dispatcher callbacks find it null.
        _overlay?.Close();
        _overlay = null;

        var live = _live;                              // owns HttpClient + a live subprocess — not for the UI thread
        _live = null;

        // _mpv is cleared first, so any handler still queued sees no player and returns.
        var mpv = _mpv;
        _mpv = null;
        _subtitles?.Cleanup();
        // Drops the byte-serving registration for a device file.
        UnregisterStream();

        // Captured into locals for the background task to use.
        var videoHost = _videoHost;
        var dispatcher = Dispatcher;

        // Shutting mpv down can block, so it runs off the UI thread.
        Services.TrackBackground(Task.Run(async () =>
        {
            // The thumbnail is awaited before the player it was started on is disposed.
            try
            {
                if (thumbnail is not null)
                    try { await thumbnail; } catch (Exception ex) { Services.Log("thumbnail: " + ex.Message); }
                // The live feeder is disposed before mpv.
                if (live is not null)
                    await live.DisposeAsync();
                mpv?.Dispose();
            }
            finally
            {
                // The video host is disposed on the dispatcher unless the dispatcher is shutting
                // down or gone, in which case it is disposed on this background thread.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    videoHost.Dispose();
                else
                    dispatcher.BeginInvoke(videoHost.Dispose);
            }
        }));

        // The volume read above becomes the saved default; a failure is logged and does not stop
        // closing.
        try { Services.Settings.Update(s => s with { Volume = volume }); }
        catch (Exception ex) { Services.Log("save volume: " + ex.Message); }
    }

    public bool OnBack()
    {
        // Back steps out of one mode at a time, in this order: sync mode, fullscreen,
        // picture-in-picture; true means the press was used here.
        if (_syncMode)
        {
            ExitSyncMode();
            return true;
        }
        if (Window.IsFullscreen)
        {
            Window.SetFullscreen(false);
            return true;
        }
        if (Window.IsPip)
        {
            Window.SetPip(false);
            return true;
        }
        // False lets the window handle Back itself.
        return false;
    }

    public void GoBack() => Window.Back();

    /// <summary>Closes the player and returns to the file list.</summary>
    public void Close() => Window.Pop();

    /// <summary>Shows a transient message at the bottom of the player. False when the overlay is gone or not visible.</summary>
    public bool ShowToast(string message, bool longer = false)
    {
        // False after close or while the overlay is hidden, so a caller can tell the message was
        // not seen.
        if (_closed || _overlay is not { IsVisible: true } overlay)
            return false;
        overlay.ToastView.Show(message, longer);
        return true;
    }

    private void ShowFatal(string message)
    {
        // The message is laid over the video area in the primary text brush.
        _root.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = (Brush)FindResource("Brush.TextPrimary"),
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(48),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The video host is hidden so the native video window does not cover the message.
        _videoHost.Visibility = Visibility.Collapsed;
    }

    private void OnSettingsChanged(AppSettings settings)
    {
        // Settings may change on another thread; the call re-posts itself to the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnSettingsChanged(settings));
            return;
        }
        // A change arriving after close is ignored.
        if (_closed)
            return;
        // Subtitle style and picture adjustments are reapplied from the new settings.
        ApplySubtitleStyle();
        ApplyPicture();
    }

    // ------------------------------------------------------------------ window

    /// <summary>
    /// Keeps the transparent control window glued to the player's client area: the video host
    /// is a child window, so WPF wouldn't move it otherwise.
    /// </summary>
    private void TrackOverlay()
    {
        // PointToScreen needs the view connected to a presentation source, so nothing is tracked
        // while hidden or detached.
        if (_overlay is null || !IsVisible || PresentationSource.FromVisual(this) is null)
            return;

        // The view's corners in screen coordinates give the rectangle the overlay must cover.
        var topLeft = PointToScreen(new Point(0, 0));
        var bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));
        var bounds = new Rect(topLeft, bottomRight);

        // Unchanged bounds are not sent again.
        if (bounds == _tracked)
            return;

        var resized = bounds.Size != _trackedSize;
        _tracked = bounds;
        _trackedSize = bounds.Size;

        // The overlay window is moved and sized to the new rectangle.
        _overlay.Track(bounds);

        // A new size changes the subtitle lift and scaling, so the style is reapplied.
        if (resized)
            ApplySubtitleStyle();
    }

    private void OnWindowMoved(object? sender, EventArgs e)
    {
        _tracked = Rect.Empty;                     // force a re-track
        // A minimized frame has no usable coordinates.
        if (Window.WindowState == WindowState.Minimized)
            return;
        // Otherwise the overlay follows the window at once.
        TrackOverlay();
    }

    /// <summary>
    /// Gives keyboard focus back to the overlay when the window is activated, unless a dialog is open.
    /// </summary>
    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Focus returns to the overlay so player keys keep working after switching back to the
        // window.
        if (_overlay is { IsVisible: true } && !Window.DialogHost.IsOpen)
            _overlay.Activate();
    }

    private void OnDisplayModeChanged()
    {
        if (_overlay is null)
            return;
        // Fullscreen, close, topmost and overlay topmost state are brought in line with the
        // window's current mode.
        _overlay.FullscreenButton.Content = FindResource(Window.IsFullscreen ? "Icon.fullscreen_exit" : "Icon.fullscreen");
        _overlay.CloseButton.Visibility = Window.IsPip ? Visibility.Visible : Visibility.Collapsed;
        _overlay.TopmostButton.Opacity = Window.AlwaysOnTop ? 1 : 0.55;
        _overlay.Topmost = Window.Topmost;
        _tracked = Rect.Empty;                     // HWND moved; track it again
        // Posted at Loaded priority so the new layout has been worked out before the bounds are
        // measured.
        Dispatcher.BeginInvoke(TrackOverlay, DispatcherPriority.Loaded);
    }

    // ------------------------------------------------------------------ playback

    /// <summary>
    /// Loads a playlist index. <see cref="_openSeq"/> makes it last-wins: an open that resumes
    /// after a later one started must not touch it.
    /// </summary>
    private async void Open(int index)
    {
        // Ignored before the player exists, after close, or for an index outside the playlist.
        if (_mpv is null || _overlay is null || index < 0 || index >= _items.Count)
            return;

        // These run while _index still points at the item being left.
        SaveProgress();                            // record where the previous item got to
        CaptureThumbnail();                        // ...and what its picture looked like there

        // Cancels the previous item's pending work; the new token belongs to this item only.
        _itemCts.Cancel();
        _itemCts = new CancellationTokenSource();
        var ct = _itemCts.Token;

        // This open's number; every await below is followed by a check that it is still the
        // latest.
        var seq = ++_openSeq;
        // Lets the subtitle manager prepare for a new item.
        _subtitles?.BeginItem();
        // A live caption feed belongs to one file, so it is stopped and disposed in the
        // background.
        if (_live is not null)
        {
            var stale = _live;
            _live = null;
            Services.TrackBackground(stale.DisposeAsync().AsTask());   // HttpClient + a live subprocess: not for the UI thread
        }

        // Unarm and stop before the awaits below, so an event for the item we are leaving is ignored.
        _expectedUrl = null;
        Interlocked.Exchange(ref _expectedEntryId, -1);
        _mpv.CommandAsync("stop");

        // The previous item's stream registration and paths are dropped before the new item is
        // resolved.
        UnregisterStream();
        _url = null;
        _localPath = null;
        _index = index;

        // From here _index already names the new item, even if it fails to load.
        var file = _items[index];

        // An item of unplayable kind is not this player's to load.
        if (!MediaKinds.IsPlayable(file.Kind))
        {
            // The opener takes the item and this method stops, leaving the player untouched.
            Opener.Open(Window, _source, _directory, file, _siblings);
            return;
        }

        // Per-item state starts clean, so an end, error or resume prompt from the previous item
        // cannot apply to this one.
        _loaded = false;
        _eof = false;
        _durationSec = 0;
        _liveErrorShown = false;
        _pendingSeekMs = null;
        _pendingResume = null;
        Volatile.Write(ref _acceptPosition, 0);        // the old file's time-pos must not be read for the new one

        // Example: with three items, index 0 disables Previous and index 2 disables Next.
        _overlay.ErrorPanel.Visibility = Visibility.Collapsed;
        _overlay.TitleText.Text = file.Name;
        _overlay.TopTitle.Text = file.Name;
        _overlay.PreviousButton.IsEnabled = index > 0;
        _overlay.NextButton.IsEnabled = index < _items.Count - 1;
        _overlay.AudioPanel.Visibility = Visibility.Collapsed;
        // The spinner shows until playback restarts or an error replaces it.
        _overlay.Buffering.Visibility = Visibility.Visible;

        Window.Title = file.Name + " — OSViewer";

        PlaybackStart start;
        try
        {
            // Resolves where to start, the resume choice, subtitle offset, decoder and rotation
            // for the file.
            start = await PlaybackStart.LoadAsync(Services.FileSystems, Services.Progress, Services.ViewState,
                Services.Settings, _source, file, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation from a newer open or from closing is silent.
            return;
        }
        catch (Exception ex)
        {
            // Only the latest open, on a player still open, may report its failure.
            if (seq != _openSeq || _closed)
                return;
            Services.Log($"open {file.Name}: {ex}");
            ShowItemError(Loc.Get("player_error_generic") + "\n(" + Services.Redact(ex.Message) + ")");
            return;
        }

        if (seq != _openSeq || _closed || _mpv is null)
            return;                                // a later open, or leaving the player, won this item

        try
        {
            // A file that exists on this machine is played as itself. Only a device file is
            // served through this process.
            _localPath = start.LocalPath;
            // Without a local path the file is registered for serving, and the returned key is
            // also the URL mpv loads.
            if (_localPath is null)
                _streamUrl = Services.Stream.Register(_source, file);

            // mpv loads the local path when there is one, otherwise the stream URL.
            _url = _localPath ?? _streamUrl!;
            var startMs = start.StartMs;

            // Only an Ask result is kept; any other resume kind leaves this null and playback
            // starts unpaused.
            _pendingResume = start.Resume as ResumeStart.Ask;
            // The start position is shown at once, before mpv reports any time-pos.
            PositionSec = startMs / 1000.0;
            // The gate stays closed until FileLoaded for this file.
            Volatile.Write(ref _acceptPosition, 0);
            _subtitles?.ResetDelay(start.SubtitleOffsetMs);
            // Per-file options for loadfile; for example startMs 90500 and an offset of -250 ms
            // give "start=90.5" and "sub-delay=-0.25".
            var options = string.Join(
                ',',
                "start=" + (startMs / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                "sub-delay=" + (start.SubtitleOffsetMs / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                "hwdec=" + MpvDefaults.Hwdec(start.Decoder, Services.Settings.Settings.HardwareDecoding),
                $"video-rotate={start.Rotation}",
                "pause=" + (_pendingResume is null ? "no" : "yes"));   // an ask holds it while they choose

            // Written before _expectedUrl; the event thread reads _expectedUrl first, so once it
            // sees the new path it also sees this sequence.
            Volatile.Write(ref _loadSeq, seq);
            // Arms StartFile and FileLoaded for this path.
            _expectedUrl = _url;
            // "replace" swaps out whatever mpv had loaded.
            _mpv.CommandAsync("loadfile", _url, "replace", "-1", options);

            // Picture and subtitle style are applied to the new item.
            ApplyPicture();
            ApplySubtitleStyle();

            Services.Log($"open {file.Name} ({(_localPath is null ? "stream" : "local")}) start={startMs}");
        }
        catch (Exception ex)
        {
            // A failure here, such as registering the stream, is logged and shown in place of the
            // spinner.
            Services.Log($"open {file.Name}: {ex}");
            ShowItemError(Loc.Get("player_error_generic") + "\n(" + Services.Redact(ex.Message) + ")");
        }
    }

    /// <summary>Shows an error in place of the buffering spinner, leaving the title bar usable to move on.</summary>
    private void ShowItemError(string message)
    {
        // With the overlay gone there is nowhere to show the error.
        if (_overlay is null)
            return;

        _overlay.Buffering.Visibility = Visibility.Collapsed;
        _overlay.ErrorText.Text = message;
        _overlay.ErrorPanel.Visibility = Visibility.Visible;
        // Wakes the controls so the title bar and buttons can be used to move on.
        _overlay.Poke();
    }

    /// <summary>Drops the current item's byte-serving registration.</summary>
    private void UnregisterStream()
    {
        // Nothing to do for a local file or once already dropped.
        if (_streamUrl is null)
            return;
        Services.Stream.Unregister(_streamUrl);
        _streamUrl = null;
    }

    private async Task AskResume(long positionMs)
    {
        // Needs both the overlay for the prompt and the player to resume.
        if (_overlay is null || _mpv is null)
            return;

        // The overlay is activated so the prompt gets keyboard focus.
        _overlay.Activate();
        // Choice 0 resumes at the saved position, 1 starts over.
        var choice = await _overlay.Dialogs.ChooseAsync(
            Loc.Get("player_resume_title"),
            [Loc.Format("player_resume_at", Format.Time(positionMs)), Loc.Get("player_start_over")]);

        // Closed or navigated away while the prompt was up.
        if (_mpv is null)
            return;

        // Starting over seeks to 0; resuming keeps the start position loadfile was given.
        if (choice == 1)
            SeekTo(0);

        // Either way playback is unpaused, since the load started paused while the prompt was up.
        _mpv.Set("pause", false);
    }

    private void OnEndFile(MpvNative.EndFileReason reason, string? error)
    {
        // Only errors are handled; other end reasons are ignored here.
        if (reason != MpvNative.EndFileReason.Error || _overlay is null)
            return;

        // The raw error goes to the log; the message shown adds it in brackets when present.
        Services.Log("playback error " + Current?.Name + ": " + error);
        var message = Loc.Get("player_error_generic");
        if (!string.IsNullOrEmpty(error))
            message += "\n(" + error + ")";
        // When VideoDecoders.SuggestsSoftware says so for the file's decoder, setting and kind,
        // the message also suggests software decoding.
        if (Current is { } file
            && VideoDecoders.SuggestsSoftware(Services.ViewState.Decoder(_source.Id, file.Path), Services.Settings.Settings.HardwareDecoding, IsVideo))
            message += "\n" + Loc.Get("player_error_try_software");
        ShowItemError(message);
    }

    private void OnProperty(string name, object? value)
    {
        switch (name)
        {
            case "duration":
                // A missing or non-double duration becomes 0, which makes the seek and jump
                // commands do nothing.
                _durationSec = (value as double?) ?? 0;
                break;

            case "pause":
                // A pause saves progress and wakes the controls; resuming plays video with the
                // display kept awake.
                _paused = (value as bool?) ?? false;
                if (_overlay is not null)
                    _overlay.PlayButton.Content = FindResource(_paused ? "Icon.play" : "Icon.pause");
                if (_paused)
                {
                    SaveProgress();
                    _overlay?.Poke();
                }
                KeepAwake(!_paused && IsVideo);
                UpdateTickRate();
                break;

            case "eof-reached":
                // Handled once per end: _eof stays set until playback leaves the end (a restart or a
                // seek back) or the next Open, and nothing counts before the file has loaded.
                if (value is true && _loaded && !_eof)
                {
                    _eof = true;
                    OnPlaybackEnded();
                }
                else if (value is false)
                    _eof = false;
                break;

            // The spinner follows mpv waiting on its cache.
            case "paused-for-cache":
                _buffering = (value as bool?) ?? false;
                if (_overlay is not null)
                    _overlay.Buffering.Visibility = _buffering ? Visibility.Visible : Visibility.Collapsed;
                break;

            case "mute":
                if (_overlay is not null)
                    _overlay.MuteButton.Content = FindResource(value is true ? "Icon.volume_off" : "Icon.volume_up");
                break;

            case "volume":
                // The bar is not moved while the mouse has it captured, so a drag is not fought by
                // property updates.
                if (_overlay is not null && value is double current && !_overlay.VolumeBar.IsMouseCaptureWithin)
                    _overlay.VolumeBar.Value = current;
                break;
        }
    }

    private void OnPlaybackEnded()
    {
        // The save is marked finished before deciding what comes next.
        SaveProgress(finished: true);

        // With autoplay on and an item after this one, the next item opens.
        if (Services.Settings.Settings.AutoPlayNext && _index < _items.Count - 1)
        {
            Open(_index + 1);
            return;
        }

        // At the end of the last item, outside picture-in-picture, the player goes back; otherwise
        // the controls are woken at the end of the current file.
        if (_index >= _items.Count - 1 && !Window.IsPip)
        {
            Window.Back();
            return;
        }

        _overlay?.Poke();
    }

    private void OnTick()
    {
        if (_overlay is null || _mpv is null)
            return;

        // A pending seek target is shown instead of the real position so repeated steps read as
        // moving.
        var shownMs = _pendingSeekMs ?? PositionMs;
        var durationMs = (long)(_durationSec * 1000);
        if (_overlay.ControlsVisible)
        {
            _overlay.PositionText.Text = Format.Time(shownMs);
            _overlay.DurationText.Text = Format.Time(durationMs);
            if (!IsScrubbing)
                _overlay.SeekBar.Value = durationMs > 0 ? (double)shownMs / durationMs : 0;
        }

        // The live feed gets the position, subtitle delay, settings and current lift on every
        // tick.
        _live?.Tick(PositionMs, _subtitles?.DelayMs ?? 0, Services.Settings.Settings, SubtitleLift());

        // Progress is saved every SaveInterval while playing.
        if (!_paused && DateTime.UtcNow - _lastSave > SaveInterval)
            SaveProgress();
        // Rechecked on every tick, since any of its inputs may have changed.
        UpdateTickRate();
    }

    /// <summary>
    /// Ticks every 100ms while there is something that needs it: playback, visible controls,
    /// live captions, sync mode or a pending seek; otherwise once a second.
    /// </summary>
    private void UpdateTickRate()
    {
        // Idle means paused, controls hidden, no live feed, no sync mode and no pending seek;
        // while the overlay is missing the fast rate is kept.
        var idle = _paused && _overlay is { ControlsVisible: false }
            && _live is null && !_syncMode && _pendingSeekMs is null;
        var interval = idle ? IdleTickInterval : TickInterval;
        // The interval is only assigned when it changes.
        if (_tick.Interval != interval)
            _tick.Interval = interval;
    }

    /// <summary>
    /// Returns the running capture task, or null when nothing is captured.
    /// </summary>
    private Task<bool>? CaptureThumbnail(bool pauseFirst = false)
    {
        if (_mpv is null || !_loaded || Current is not { } file)
            return null;

        // VideoThumbnail.ShouldCapture decides from kind, position, duration, end state and time
        // since load.
        var sinceLoadMs = (long)(DateTime.UtcNow - _loadedAt).TotalMilliseconds;
        if (!VideoThumbnail.ShouldCapture(file.Kind, PositionMs, (long)(_durationSec * 1000), _eof, sinceLoadMs))
            return null;

        try
        {
            // The pause is sent before capture when closing.
            if (pauseFirst)
                _mpv.CommandAsync("set", "pause", "yes");
            // Capture failures are logged and give null, so they do not stop an open or a close.
            return ThumbnailCapture.Start(_mpv, Services.Thumbnails, _source.Id, file.Path, Services.Log, Services.TrackBackground);
        }
        catch (Exception ex)
        {
            Services.Log("thumbnail: " + ex.Message);
            return null;
        }
    }

    private void SaveProgress(bool finished = false)
    {
        // Updated even when nothing is saved, so OnTick does not try again on every tick before
        // the file has loaded.
        _lastSave = DateTime.UtcNow;

        // Nothing is saved before load, with no current item, or without a player.
        if (!_loaded || Current is not { } file || _mpv is null)
            return;

        var positionMs = PositionMs;
        var durationMs = (long)(_durationSec * 1000);

        // The record carries the subtitle delay as well; a null record means nothing is written.
        var record = PlaybackProgress.Record(_source.Id, _directory, file, positionMs, durationMs, null, finished,
            _subtitles?.DelayMs ?? 0);
        if (record is null)
            return;
        try
        {
            // Storage errors are logged, not thrown into playback.
            Services.Progress.Save(record);
        }
        catch (Exception ex)
        {
            Services.Log("save progress: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ commands

    public void TogglePause()
    {
        // Does nothing without a player.
        if (_mpv is null)
            return;

        // A finished file restarts instead of silently sitting at its last frame.
        if (_eof)
        {
            // At the end of a file play restarts from 0.
            SeekTo(0);
            _mpv.Set("pause", false);
            return;
        }

        // The message uses _paused before mpv reports the change, so it names the action just
        // taken: playing gives "pc_pause".
        _mpv.Set("pause", !_paused);
        _overlay?.ShowOsd(Loc.Get(_paused ? "pc_play" : "pc_pause"), TimeSpan.FromSeconds(0.8));
    }

    public void Next()
    {
        // Nothing happens on the last item.
        if (_index < _items.Count - 1)
            Open(_index + 1);
    }

    public void Previous()
    {
        // Past the first seconds, "previous" restarts the file.
        if (PositionSec > 5 || _index == 0)
        {
            // Example: 3 s into item 2 opens item 1; 7 s in, or anywhere in item 0, restarts the
            // current file.
            SeekTo(0);
            return;
        }

        Open(_index - 1);
    }

    public void SeekBy(int direction, bool repeat = false)
    {
        // Without a known duration nothing can be clamped, so steps are ignored.
        if (_mpv is null || _durationSec <= 0)
            return;

        // Held keys count up; a fresh press starts over at 0.
        _seekRepeat = repeat ? _seekRepeat + 1 : 0;

        var durationMs = (long)(_durationSec * 1000);
        // The first ten steps of a hold use the setting's step, steps 10 to 29 use 30 s, then 60
        // s.
        var step = _seekRepeat switch
        {
            >= 30 => 60000L,
            >= 10 => 30000L,
            _ => Services.Settings.Settings.SeekStepSeconds * 1000L,
        };

        // Steps build on the pending target and stay one second short of the end: at 50000 ms of a
        // 60000 ms file, +10000 gives 59000.
        var target = Math.Clamp((_pendingSeekMs ?? PositionMs) + direction * step, 0, Math.Max(0, durationMs - 1000));

        _pendingSeekMs = target;
        UpdateTickRate();
        // The target and duration show at once, before any seek is sent.
        _overlay?.ShowOsd(Format.Time(target) + " / " + Format.Time(durationMs), TimeSpan.FromSeconds(1.5));

        // One command for the whole run of steps, however long the keys were held.
        _seekCommit.Stop();
        // Restarting the timer pushes the commit 450 ms past the latest step.
        _seekCommit.Start();
    }

    private void CommitSeek()
    {
        // Does nothing if a direct seek already took the pending target.
        if (_pendingSeekMs is not { } ms || _mpv is null)
            return;

        _pendingSeekMs = null;
        SeekTo(ms);
    }

    private void SeekTo(long positionMs)
    {
        if (_mpv is null)
            return;

        // A direct seek replaces any pending step run and its timer.
        _pendingSeekMs = null;
        _seekCommit.Stop();
        // The position is set at once so the display does not jump back before mpv reports.
        PositionSec = positionMs / 1000.0;
        // The seconds go to mpv in invariant culture with up to three decimals.
        _mpv.CommandAsync("seek", (positionMs / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "absolute");
        // A live feed is told where playback jumped to.
        _live?.OnSeek(positionMs);
    }

    public void SeekToFraction(double fraction)
    {
        if (_durationSec <= 0)
            return;

        // The fraction is clamped to 0..1; 0.5 of a 200 s file seeks to 100000 ms.
        SeekTo((long)(Math.Clamp(fraction, 0, 1) * _durationSec * 1000));
    }

    public void OnScrubStart()
    {
        // While set, OnTick leaves the seek bar alone.
        IsScrubbing = true;
    }

    /// <summary>While dragging, only the time label follows; the seek happens on release.</summary>
    public void OnScrubMove(double fraction)
    {
        if (_overlay is null || _durationSec <= 0)
            return;

        // Only the label follows the drag; no seek is sent until release.
        _overlay.PositionText.Text = Format.Time((long)(fraction * _durationSec * 1000));
    }

    public void OnScrubStop(double fraction)
    {
        // Release ends the drag, seeks to the dropped fraction and wakes the controls.
        IsScrubbing = false;
        SeekToFraction(fraction);
        _overlay?.Poke();
    }

    private void JumpToTenth(int tenth)
    {
        if (_durationSec <= 0)
            return;

        var durationMs = (long)(_durationSec * 1000);
        // Example: key 3 on a 600000 ms file goes to 180000 ms; 0 goes to the start and 9 to 90%.
        var target = durationMs * tenth / 10;

        _overlay?.ShowOsd(Format.Time(target) + " / " + Format.Time(durationMs), TimeSpan.FromSeconds(1.5));
        SeekTo(target);
    }

    // ------------------------------------------------------------------ audio

    public void ChangeVolume(int delta)
    {
        if (_mpv is null)
            return;

        // Example: 128 plus 5 is clamped to 130; an unreadable volume counts as 100.
        var volume = Math.Clamp((int)Math.Round(_mpv.GetDouble("volume") ?? 100) + delta, 0, 130);
        SetVolume(volume);
    }

    public void SetVolume(int volume)
    {
        if (_mpv is null)
            return;

        // Setting a volume also unmutes.
        _mpv.Set("volume", volume);
        _mpv.Set("mute", false);
        _overlay?.ShowOsd(Loc.Format("pc_volume", volume), TimeSpan.FromSeconds(1));
    }

    public void ToggleMute()
    {
        if (_mpv is null)
            return;

        // The new state is the opposite of mpv's current mute flag.
        var muted = !_mpv.GetFlag("mute");
        _mpv.Set("mute", muted);
        _overlay?.ShowOsd(Loc.Get(muted ? "pc_muted" : "pc_unmuted"), TimeSpan.FromSeconds(1));
    }

    // ------------------------------------------------------------------ window actions

    public void ToggleFullscreen() => Window.SetFullscreen(!Window.IsFullscreen);

    public void TogglePip() => Window.SetPip(!Window.IsPip);

    public void ToggleAlwaysOnTop()
    {
        // The new state decides which message is shown.
        Window.AlwaysOnTop = !Window.AlwaysOnTop;
        _overlay?.ShowOsd(Loc.Get(Window.AlwaysOnTop ? "pc_always_on_top_on" : "pc_always_on_top_off"), TimeSpan.FromSeconds(1.2));
    }

    /// <summary>
    /// The steps for the speed keys and menu; 1.0 sits at index 2.
    /// </summary>
    private static readonly double[] Speeds = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0];

    private void ChangeSpeed(int direction)
    {
        if (_mpv is null)
            return;

        var current = _mpv.GetDouble("speed") ?? 1.0;
        // A speed not in the list is treated as 1.0: at 1.1, one step up gives 1.25.
        var index = Array.FindIndex(Speeds, s => Math.Abs(s - current) < 0.01);
        if (index < 0)
            index = 2;

        // Steps stop at 0.5 and 2.0.
        index = Math.Clamp(index + direction, 0, Speeds.Length - 1);
        _mpv.Set("speed", Speeds[index]);
        _overlay?.ShowOsd(Speeds[index].ToString(System.Globalization.CultureInfo.InvariantCulture) + "x", TimeSpan.FromSeconds(1));
    }

    private void ShiftSubtitle(long deltaMs)
    {
        if (_subtitles is null)
            return;

        // Without an active subtitle nothing is shifted.
        if (!_subtitles.HasActive)
        {
            // Say so rather than letting this read as the keyboard not working.
            _overlay?.ShowOsd(Loc.Get("player_subtitles_off"), TimeSpan.FromSeconds(1.5));
            return;
        }

        // The delay moves by the given amount and the new offset is shown.
        _subtitles.DelayMs += deltaMs;
        _overlay?.ShowOsd(Loc.Format("player_sub_sync", Format.Offset(_subtitles.DelayMs)), TimeSpan.FromSeconds(1.5));
    }

    private void KeepAwake(bool on)
    {
        // ??= keeps one request however many times playback resumes.
        if (on)
            _awake ??= Power.Acquire();
        else
        {
            _awake?.Dispose();
            _awake = null;
        }
    }

    // ------------------------------------------------------------------ keyboard

    public bool OnKey(KeyEventArgs e)
    {
        // False leaves the key to the window.
        if (_mpv is null)
            return false;

        // Alt+Left / Alt+Right belong to the window's navigation.
        if (e.Key == Key.System && e.SystemKey is Key.Left or Key.Right)
            return false;

        // Every key activity wakes the controls.
        _overlay?.Poke();

        // With Alt held WPF reports Key.System, so the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Whether focus is on a button or slider, which handle Enter themselves.
        var onControl = e.OriginalSource is ButtonBase || e.OriginalSource is Slider;

        // Sync mode owns the arrow keys until it exits.
        if (_syncMode)
        {
            // Arrows shift by 100 ms or 1000 ms; Enter, Escape and Space leave sync mode; any
            // other key falls through to the normal bindings.
            switch (key)
            {
                case Key.Left:
                    ShiftSubtitle(-100);
                    return true;
                case Key.Right:
                    ShiftSubtitle(+100);
                    return true;
                case Key.Up:
                    ShiftSubtitle(+1000);
                    return true;
                case Key.Down:
                    ShiftSubtitle(-1000);
                    return true;
                case Key.Enter:
                case Key.Escape:
                case Key.Space:
                    ExitSyncMode();
                    return true;
            }
        }

        switch (key)
        {
            // Space, Pause, K and the media play keys all toggle pause.
            case Key.Space:
            case Key.Pause:
            case Key.K:
            case Key.MediaPlayPause:
            case Key.Play:
                TogglePause();
                return true;

            // Ctrl moves between items; plain arrows seek, with IsRepeat counting held steps.
            case Key.Left:
                if (ctrl) { Previous(); return true; }
                SeekBy(-1, e.IsRepeat);
                return true;

            case Key.Right:
                if (ctrl) { Next(); return true; }
                SeekBy(1, e.IsRepeat);
                return true;

            // Up and Down change volume by 5.
            case Key.Up:
            case Key.VolumeUp:
                ChangeVolume(5);
                return true;

            case Key.Down:
            case Key.VolumeDown:
                ChangeVolume(-5);
                return true;

            // Page and track keys move between items, with Previous restarting past 5 s.
            case Key.PageUp:
            case Key.MediaPreviousTrack:
                Previous();
                return true;

            case Key.PageDown:
            case Key.MediaNextTrack:
                Next();
                return true;

            case Key.Enter:
                // A focused button or slider handles Enter itself.
                if (onControl)
                    return false;
                ToggleFullscreen();
                return true;

            case Key.F:
            case Key.F11:
                ToggleFullscreen();
                return true;

            case Key.Escape:
                // Inside fullscreen or PiP, Escape steps out of that mode; otherwise it is not ours.
                if (!Window.IsFullscreen && !Window.IsPip)
                    return false;
                if (Window.IsFullscreen)
                    Window.SetFullscreen(false);
                else
                    Window.SetPip(false);
                return true;

            // Media stop leaves the player.
            case Key.MediaStop:
                GoBack();
                return true;

            // J opens the jump grid, A the audio menu, S the subtitle menu.
            case Key.J:
                ShowJumpGrid();
                return true;

            case Key.A:
                ShowAudioMenu();
                return true;

            case Key.S:
                ShowSubtitleMenu();
                return true;

            // Only Ctrl+O opens a subtitle file; plain O is left to the window.
            case Key.O:
                if (!ctrl)
                    return false;
                _ = OpenSubtitleFileAsync();
                return true;

            case Key.M:
                ToggleMute();
                return true;

            case Key.P:
                TogglePip();
                return true;

            case Key.T:
                ToggleAlwaysOnTop();
                return true;

            // Z shifts subtitles by -100 ms and X by +100 ms, ten times as far with Shift.
            case Key.Z:
                ShiftSubtitle(shift ? -1000 : -100);
                return true;

            case Key.X:
                ShiftSubtitle(shift ? +1000 : +100);
                return true;

            // The bracket keys step through the speed list.
            case Key.OemOpenBrackets:
                ChangeSpeed(-1);
                return true;

            case Key.OemCloseBrackets:
                ChangeSpeed(1);
                return true;

            case Key.Tab:
            case Key.Apps:
            case Key.F10:
                // Plain F10 is the system's; Shift+F10 opens the menu like the context key.
                if (key == Key.F10 && !shift)
                    return false;
                ShowSettingsMenu();
                return true;
        }

        // The digit row jumps to tenths of the file; Ctrl with a digit is left to the window.
        if (key is >= Key.D0 and <= Key.D9)
        {
            if (ctrl)
                return false;
            // The digit keys are consecutive in the Key enum, so the difference is 0 to 9.
            JumpToTenth(key - Key.D0);
            return true;
        }

        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            // The number pad jumps the same way, with no Ctrl check.
            JumpToTenth(key - Key.NumPad0);
            return true;
        }

        return false;
    }

    // ------------------------------------------------------------------ sync mode

    private void EnterSyncMode()
    {
        // Sync mode needs an active subtitle to shift.
        if (_subtitles is not { HasActive: true })
        {
            _overlay?.ShowOsd(Loc.Get("player_subtitles_off"), TimeSpan.FromSeconds(2));
            return;
        }

        // Sync mode keeps the tick at its fast rate.
        _syncMode = true;
        UpdateTickRate();

        // The overlay is activated for the arrow keys; the hint is shown with a zero duration and
        // stays until ExitSyncMode hides it.
        _overlay?.Activate();
        _overlay?.ShowOsd(Loc.Format("player_sub_sync", Format.Offset(_subtitles.DelayMs)) + "\n" + Loc.Get("pc_sync_hint"), TimeSpan.Zero);
    }

    private void ExitSyncMode()
    {
        _syncMode = false;
        _overlay?.HideOsd();
        // Saving records the subtitle delay with the progress.
        SaveProgress();
    }

    /// <summary>
    /// The Generate-live toggle on or off. Selecting it starts the caption stream
    /// (<see cref="LiveSubtitleFeeder"/>); deselecting it stops the stream.
    /// </summary>
    private void OnLiveSelectionChanged()
    {
        // Deselecting, or a call after close, stops any feed in the background and lets the tick
        // slow down.
        if (_closed || _subtitles is not { LiveSelected: true })
        {
            var stopping = _live;
            _live = null;
            if (stopping is not null)
                Services.TrackBackground(stopping.DisposeAsync().AsTask());
            UpdateTickRate();
            return;
        }

        // A feed already running, or no player or URL yet, starts nothing.
        if (_live is not null || _mpv is null || _url is null || _closed)
            return;

        try
        {
            // The feeder reads the same URL mpv plays; its error callback posts to the dispatcher.
            _live = new LiveSubtitleFeeder(_mpv, Services.Http, Services.LiveSettings.Settings, _url, error =>
            {
                Dispatcher.BeginInvoke(() => OnLiveError(error));
            }, Services.Log, Services.TrackBackground);
            // Captioning starts from the current position.
            _live.Start(PositionMs);
        }
        catch (NotSupportedException)
        {
            // Both exception kinds show the not-set-up message; an ArgumentException is also
            // logged.
            _overlay?.ShowOsd(Loc.Get("live_not_set_up"), TimeSpan.FromSeconds(3));
        }
        catch (ArgumentException ex)
        {
            Services.Log("live subtitles: " + ex.Message);
            _overlay?.ShowOsd(Loc.Get("live_not_set_up"), TimeSpan.FromSeconds(3));
        }

        // A running feed keeps the tick fast.
        UpdateTickRate();
    }

    private void OnLiveError(LiveSubtitleError error)
    {
        // Every error is logged before any filtering.
        Services.Log(
            $"live subtitles: {error.Kind} {error.Status} {error.Exception.Message}");

        // Errors arriving after close or after the feed stopped are not shown.
        if (_closed || _live is null)
            return;
        // Transient failures repeat on every cadence: show them once per generation.
        if (_liveErrorShown && error.Kind
            is LiveSubtitleErrorKind.Timeout or LiveSubtitleErrorKind.Network)
            return;
        // After the first shown error, later timeouts and network errors for this item are
        // skipped; other kinds still show.
        _liveErrorShown = true;

        // Each error kind maps to its own message key.
        var key = error.Kind switch
        {
            LiveSubtitleErrorKind.AudioNotSupported => "live_subtitles_unsupported_audio",
            LiveSubtitleErrorKind.Unauthorized => "live_subtitles_error_key",
            LiveSubtitleErrorKind.NotFound => "live_subtitles_error_not_found",
            LiveSubtitleErrorKind.RateLimited => "live_subtitles_error_limit",
            LiveSubtitleErrorKind.Timeout => "live_subtitles_error_timeout",
            LiveSubtitleErrorKind.Network => "live_subtitles_error_network",
            _ => "live_subtitles_failed",
        };
        // An insecure connection, directly or as the inner exception, overrides the kind's
        // message, and unavailable audio overrides that.
        if (error.Exception is AiInsecureConnectionException
            || error.Exception?.InnerException is AiInsecureConnectionException)
            key = "pc_live_error_insecure";
        if (error.Exception is LiveAudioUnavailableException)
            key = "pc_live_audio_failed";

        // A message with a {0} placeholder gets the exception's message filled in.
        var message = Loc.Get(key);
        if (message.Contains("{0}", StringComparison.Ordinal))
            message = Loc.Format(key, error.Exception.Message);
        _overlay?.ShowOsd(message, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Built on each use from the current _overlay, so menus get nothing once the overlay is gone.
    /// </summary>
    private DialogHostRef Dialogs => new(_overlay);

    /// <summary>
    /// Live captions are offered only for video and only when their settings are configured.
    /// </summary>
    private bool LiveAvailable => IsVideo && Services.LiveSettings.Settings.IsConfigured;

    public async void ShowSubtitleMenu()
    {
        if (_subtitles is null || _mpv is null)
            return;

        var liveAvailable = LiveAvailable;
        // The manager supplies the labels and the index of the current choice.
        var (options, selected) = _subtitles.Options(liveAvailable);

        // Captured so the choices act on this manager even if the field changes later.
        var subtitles = _subtitles;
        var items = options.Select(o => (o.Label, (Func<Task>)(() => { subtitles.Choose(o); return Task.CompletedTask; }))).ToList();

        items.Add((Loc.Get("pc_open_subtitle"), OpenSubtitleFileAsync));

        // For video without live setup, an entry leads to the live subtitle settings page.
        if (IsVideo && !liveAvailable)
            items.Add((Loc.Get("live_not_set_up"), () =>
            {
                Window.Navigate(new LiveSubtitleSettingsView());
                return Task.CompletedTask;
            }));

        await Dialogs.Run(Loc.Get("player_subtitles"), items, selected);
    }

    public async void ShowAudioMenu()
    {
        if (_mpv is null)
            return;

        // Only audio tracks are listed; with none the menu is not shown.
        var tracks = _mpv.Tracks().Where(t => t.Type == "audio").ToList();
        if (tracks.Count == 0)
            return;

        // -1 when no track is selected, so nothing is pre-selected.
        var selected = tracks.FindIndex(t => t.Selected);
        // Labels number tracks from 1.
        var index = await Dialogs.Choose(
            Loc.Get("player_audio"),
            tracks.Select((t, i) => TrackLabels.Of(t, i + 1)).ToList(),
            selected);

        if (index is not { } chosen) return;
        // _mpv is re-read because the player may have closed while the menu was open.
        _mpv?.Set("aid", tracks[chosen].Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public async void ShowJumpGrid()
    {
        // The grid needs the overlay and a known duration.
        if (_overlay is null || _durationSec <= 0)
            return;

        var duration = (long)(_durationSec * 1000);
        var position = _pendingSeekMs ?? PositionMs;

        // Twenty marks at 5% steps: a 600000 ms file gives 0, 30000, and so on up to 570000.
        var marks = Enumerable.Range(0, 20).Select(i => duration * i / 20).ToList();
        // The current tile is the last mark at or before the position: 95000 ms selects index 3,
        // 90000.
        var current = Math.Max(0, marks.FindLastIndex(p => p <= position));

        var grid = new UniformGrid { Columns = 5, FlowDirection = FlowDirection.LeftToRight };
        // A tile click resolves the target; closing the dialog any other way leaves it for the
        // null below.
        var tcs = new TaskCompletionSource<long?>();
        Button? currentButton = null;

        // Captured so the click handlers use this overlay.
        var overlay = _overlay;
        for (var i = 0; i < 20; i++)
        {
            var target = marks[i];
            var b = new Button
            {
                Content = Format.Time(target),
                Style = (Style)FindResource("Button.Tile"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(4),
                MinWidth = 96,
            };

            // The current tile is tagged and focused when the grid opens.
            if (i == current)
            {
                b.Tag = "selected";
                currentButton = b;
            }

            // A click records the target and dismisses the dialog.
            b.Click += (_, _) => { tcs.TrySetResult(target); overlay.Dialogs.Dismiss(); };
            grid.Children.Add(b);
        }

        overlay.Activate();
        await overlay.Dialogs.ShowAsync(Loc.Get("player_jump"), grid, currentButton);

        // After the dialog closes this sets null only if no tile was clicked, since the first
        // result wins.
        tcs.TrySetResult(null);
        // Only a chosen tile seeks.
        if (await tcs.Task is { } ms)
            SeekTo(ms);
    }

    public async void ShowSettingsMenu()
    {
        if (_mpv is null || _subtitles is null)
            return;

        // Each entry pairs a label with the action run when picked.
        var items = new List<(string, Func<Task>)>
        {
            (Loc.Format("player_sub_sync", Format.Offset(_subtitles.DelayMs)), () => { EnterSyncMode(); return Task.CompletedTask; }),
            (Loc.Get("player_sub_size"), ChooseSubtitleSize),
            (Loc.Get("player_sub_encoding"), ChooseSubtitleEncoding),
            (Loc.Get("pc_open_subtitle"), OpenSubtitleFileAsync),
            (Loc.Get("player_speed"), ChooseSpeed),
        };

        // IsVideo means Current is set, so the decoder entry can read its path.
        if (IsVideo)
        {
            items.Add((Loc.Get("player_aspect"), ChooseAspect));
            items.Add((Loc.Format("player_rotation_value", RotationLabel(CurrentRotation())), ChooseRotation));
            items.Add((Loc.Get("player_picture"), ShowPicturePanel));
            items.Add((Loc.Format("player_decoder_value", DecoderLabel(Services.ViewState.Decoder(_source.Id, Current!.Path))), ChooseDecoder));
        }

        await Dialogs.Run(Loc.Get("player_settings"), items);
    }

    private async Task ChooseSubtitleSize()
    {
        var scales = AppSettings.SubtitleScales;
        // -1 when the stored scale is not in the list, so nothing is pre-selected.
        var current = scales.ToList().FindIndex(s =>
            Math.Abs(s - Services.Settings.Settings.SubtitleScale) < 0.01);

        var pick = await Dialogs.Choose(Loc.Get("player_sub_size"),
            scales.Select(s => $"{s * 100:0}%").ToList(), current);

        if (pick is not { } chosen) return;
        // The chosen scale is written to the settings.
        Services.Settings.Update(s => s with { SubtitleScale = scales[chosen] });
    }

    private async Task ChooseSubtitleEncoding()
    {
        if (_subtitles is null)
            return;

        var encodings = AppSettings.SelectableEncodings;
        // IndexOf gives -1 for a stored encoding that is not selectable.
        var current = encodings.ToList().IndexOf(Services.Settings.Settings.SubtitleEncoding);
        // "auto" is shown with its localized label; the others as they are.
        var labels = encodings.Select(e => e == "auto" ? Loc.Get("encoding_auto") : e).ToList();

        var pick = await Dialogs.Choose(Loc.Get("player_sub_encoding"), labels, current);
        if (pick is not { } chosen) return;

        Services.Settings.Update(s => s with { SubtitleEncoding = encodings[chosen] });

        // The setting is saved first, then the subtitles are reloaded with the new encoding for
        // this item.
        await _subtitles.ReloadAsync(encodings[chosen], _itemCts.Token);
    }

    private async Task ChooseSpeed()
    {
        if (_mpv is null)
            return;

        // The current speed's index pre-selects a choice; an unlisted speed selects none.
        var current = _mpv.GetDouble("speed") ?? 1.0;
        var pick = await Dialogs.Choose(Loc.Get("player_speed"),
            Speeds.Select(s => s.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x").ToList(),
            Array.FindIndex(Speeds, s => Math.Abs(s - current) < 0.01));

        if (pick is not { } chosen) return;
        // _mpv is re-read in case the player closed during the dialog.
        _mpv?.Set("speed", Speeds[chosen]);
    }

    private async Task ChooseAspect()
    {
        if (_mpv is null)
            return;

        var modes = new[] { "aspect_fit", "aspect_fill", "aspect_zoom" };

        // Without keepaspect the mode is fill; with a panscan above 0 it is zoom; otherwise fit.
        var current = !(_mpv.GetFlag("keepaspect")) ? 1 : (_mpv.GetDouble("panscan") ?? 0) > 0 ? 2 : 0;
        var pick = await Dialogs.Choose(Loc.Get("player_aspect"), modes.Select(Loc.Get).ToList(), current);

        // The player is read again after the dialog; a cancelled pick matches no case below.
        if (_mpv is not { } mpv) return;
        switch (pick)
        {
            // Fit keeps the aspect with no crop, fill stretches, zoom keeps the aspect and crops
            // fully.
            case 0: mpv.Set("keepaspect", true); mpv.Set("panscan", 0.0); break;
            case 1: mpv.Set("keepaspect", false); mpv.Set("panscan", 0.0); break;
            case 2: mpv.Set("keepaspect", true); mpv.Set("panscan", 1.0); break;
        }
    }

    /// <summary>
    /// Rotation is stored per source and file path; 0 when nothing is current.
    /// </summary>
    private int CurrentRotation() =>
        Current is { } file ? Services.ViewState.Rotation(_source.Id, file.Path) : 0;

    /// <summary>
    /// Any value other than 90, 180 or 270 is labelled as no rotation.
    /// </summary>
    private static string RotationLabel(int degrees) => Loc.Get(degrees switch
    {
        90 => "rotation_right",
        180 => "rotation_upside_down",
        270 => "rotation_left",
        _ => "rotation_none",
    });

    private async Task ChooseRotation()
    {
        if (Current is not { } file || _mpv is null)
            return;

        // The four rotations offered; a stored value outside them pre-selects nothing.
        var values = new[] { 0, 90, 180, 270 };
        var pick = await Dialogs.Choose(Loc.Get("player_rotation"), values.Select(RotationLabel).ToList(),
            Array.IndexOf(values, CurrentRotation()));

        if (pick is not { } chosen) return;
        // Stored for this file and applied to the running player at once.
        Services.ViewState.SetRotation(_source.Id, file.Path, values[chosen]);
        _mpv?.Set("video-rotate", values[chosen].ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Anything but software is labelled automatic.
    /// </summary>
    private static string DecoderLabel(VideoDecoder decoder) => Loc.Get(decoder switch
    {
        VideoDecoder.Software => "decoder_software",
        _ => "decoder_auto",
    });

    private async Task ChooseDecoder()
    {
        if (Current is not { } file || _mpv is null)
            return;

        var current = Services.ViewState.Decoder(_source.Id, file.Path);
        // Two choices: automatic at 0, software at 1.
        var pick = await Dialogs.Choose(Loc.Get("player_decoder"), [DecoderLabel(VideoDecoder.Auto), DecoderLabel(VideoDecoder.Software)],
            current == VideoDecoder.Software ? 1 : 0);
        if (pick is null)
            return;

        // The choice is stored for this file and applied at once, combined with the global
        // hardware decoding setting.
        var decoder = pick == 1 ? VideoDecoder.Software : VideoDecoder.Auto;
        Services.ViewState.SetDecoder(_source.Id, file.Path, decoder);
        _mpv?.Set("hwdec", MpvDefaults.Hwdec(decoder, Services.Settings.Settings.HardwareDecoding));
    }

    /// <summary>The picture controls: signed steps on the four adjustments, written through the settings.</summary>
    private async Task ShowPicturePanel()
    {
        // The panel lives in the overlay's dialog host.
        if (_overlay is null)
            return;

        // (title, value, with value changed, word for steps up, word for steps down).
        var rows = new (string Title, Func<PictureAdjustment, int> Value, Func<PictureAdjustment, int, PictureAdjustment> With,
            string Up, string Down)[]
        {
            ("picture_warmth", p => p.Warmth, (p, v) => p with { Warmth = v }, "picture_warm", "picture_cool"),
            ("picture_saturation", p => p.Saturation, (p, v) => p with { Saturation = v }, "picture_vivid", "picture_muted"),
            ("picture_brightness", p => p.Brightness, (p, v) => p with { Brightness = v }, "picture_bright", "picture_dark"),
            ("picture_contrast", p => p.Contrast, (p, v) => p with { Contrast = v }, "picture_high", "picture_low"),
        };

        // Built by hand: one row per adjustment, then a reset button.
        var panel = new StackPanel { MinWidth = 420 };
        var valueTexts = new List<TextBlock>();
        Button? defaultButton = null;

        // Reads the saved settings each time so the labels show what was actually stored.
        void Refresh()
        {
            var picture = Services.Settings.Settings.Picture;
            for (var i = 0; i < rows.Length; i++)
                valueTexts[i].Text = PictureText(rows[i].Value(picture), rows[i].Up, rows[i].Down);
        }

        // The step is read and written inside the settings update and clamped to -5..5: at 5, +1
        // stays 5.
        void Step(int row, int delta)
        {
            Services.Settings.Update(s =>
            {
                var value = Math.Clamp(rows[row].Value(s.Picture) + delta, -5, 5);
                return s with { Picture = rows[row].With(s.Picture, value) };
            });
            Refresh();
        }

        for (var i = 0; i < rows.Length; i++)
        {
            // A copy per iteration, since the for variable is shared by all the closures.
            var row = i;
            // Columns: title filling the rest, the minus button, a 130-wide value label, then the
            // plus button.
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = Loc.Get(rows[i].Title),
                FontSize = 17,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Brush.TextPrimary"),
            };

            var down = PictureStep("−", () => Step(row, -1));
            var text = new TextBlock
            {
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Brush.TextSecondary"),
            };
            var up = PictureStep("+", () => Step(row, +1));

            Grid.SetColumn(down, 1);
            Grid.SetColumn(text, 2);
            Grid.SetColumn(up, 3);

            grid.Children.Add(label);
            grid.Children.Add(down);
            grid.Children.Add(text);
            grid.Children.Add(up);

            valueTexts.Add(text);
            panel.Children.Add(grid);
            defaultButton ??= down;  // first row's − takes keyboard focus
        }

        var reset = new Button
        {
            Content = Loc.Get("picture_reset"),
            Style = (Style)FindResource("Button.Pill"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        reset.Click += (_, _) =>
        {
            // Reset sets all four adjustments to 0.
            Services.Settings.Update(s => s with { Picture = new PictureAdjustment(0, 0, 0, 0) });
            Refresh();
        };
        panel.Children.Add(reset);

        // Fills the value labels before the panel is shown.
        Refresh();

        _overlay.Activate();
        await _overlay.Dialogs.ShowAsync(Loc.Get("player_picture"), panel, defaultButton);
    }

    private Button PictureStep(string text, Action onClick)
    {
        // A compact pill button; the click runs the given step.
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("Button.Pill"),
            Width = 52,
            Height = 48,
            Padding = new Thickness(0),
            FontSize = 22,
            Margin = new Thickness(4, 0, 4, 0),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Applies the picture adjustments: brightness, contrast and saturation as properties, warmth
    /// as a video filter. Filter commands are sent one at a time; changes made meanwhile are
    /// applied with the latest values once the current command finishes.
    /// </summary>
    private async void ApplyPicture()
    {
        // Runs after every settings change and every open.
        if (_mpv is null)
            return;

        var picture = Services.Settings.Settings.Picture;
        // The three properties are set directly on each call.
        _mpv.Set("brightness", picture.MpvBrightness);
        _mpv.Set("contrast", picture.MpvContrast);
        _mpv.Set("saturation", picture.MpvSaturation);

        // Marked dirty first, so a loop already running goes round again with the latest values.
        _pictureDirty = true;
        // Only one loop runs at a time; a second call just leaves the dirty mark.
        if (_pictureBusy)
            return;
        _pictureBusy = true;

        try
        {
            // Repeats until no change arrived during the last filter command or the player is
            // gone.
            while (_pictureDirty && _mpv is { } mpv)
            {
                _pictureDirty = false;
                var current = Services.Settings.Settings.Picture;
                var filter = "";
                // Zero warmth means no filter.
                if (current.Warmth != 0)
                {
                    var (red, green, blue) = current.WarmthGains;
                    // Invariant culture keeps a decimal point in the gains, which the filter
                    // string needs.
                    filter = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"@warmth:lavfi=[colorchannelmixer=rr={red:0.###}:gg={green:0.###}:bb={blue:0.###}]");
                }

                // An unchanged filter sends no command; the loop checks the dirty mark again.
                if (filter == _warmthFilter)
                    continue;

                // The old filter is removed by its label before a new one is added.
                if (_warmthFilter.Length > 0)
                    await mpv.CommandAsyncAwait("vf", "remove", "@warmth");
                _warmthFilter = "";

                // The filter is remembered only if adding it succeeded, so a failure leaves none
                // recorded.
                if (filter.Length > 0 && await mpv.CommandAsyncAwait("vf", "add", filter))
                    _warmthFilter = filter;
            }
        }
        finally
        {
            // Cleared even on failure, so later calls can start the loop again.
            _pictureBusy = false;
        }
    }

    /// <summary>
    /// One line per step value: the step count in the direction's own word, or the default label at zero.
    /// </summary>
    internal static string PictureText(int value, string up, string down) => value switch
    {
        > 0 => Loc.Format(up, value),
        < 0 => Loc.Format(down, -value),
        _ => Loc.Get("picture_default"),
    };

    /// <summary>
    /// Returns 0 while the controls are hidden or the overlay has no height yet.
    /// </summary>
    private double SubtitleLift()
    {
        if (_overlay is not { ControlsVisible: true } || _overlay.ActualHeight <= 0)
            return 0;

        // +1% headroom so a line does not sit half under the control bar.
        return _overlay.ControlsHeight / _overlay.ActualHeight + 0.01;
    }

    private void ApplySubtitleStyle()
    {
        // The style depends on settings and the current lift; nothing applies before both manager
        // and overlay exist.
        if (_subtitles is null || _overlay is null)
            return;

        _subtitles.ApplyStyle(Services.Settings.Settings, SubtitleLift());
    }

    // ------------------------------------------------------------------ subtitle files

    private async Task OpenSubtitleFileAsync()
    {
        if (_subtitles is null)
            return;

        // Two filter entries: the known subtitle extensions, then all files.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.Get("pc_open_subtitle"),
            Filter = Loc.Get("player_subtitles") + "|*.srt;*.smi;*.sami;*.ass;*.ssa;*.vtt|*.*|*.*",
        };
        // For a local file the dialog starts in that file's folder.
        if (_localPath is { } localPath)
            dialog.InitialDirectory = Path.GetDirectoryName(localPath);

        // Play state is taken before the modal dialog.
        var wasPaused = _paused;
        // Cancelling returns without resuming playback.
        if (dialog.ShowDialog(Window) != true)
            return;

        await AddSubtitleFileAsync(dialog.FileName);
        // Playback resumes afterwards only if it was playing when the dialog opened.
        if (!wasPaused)
            _mpv?.Set("pause", false);
    }

    // ------------------------------------------------------------------ drag and drop

    /// <summary>Subtitles onto the window are loaded; anything else is opened by the window.</summary>
    public void OnFilesDropped(string[] paths)
    {
        // The first dropped path with a subtitle extension is used; extensions are compared
        // without their dot.
        var subtitle = paths.FirstOrDefault(p =>
            MediaKinds.SubtitleExtensions.Contains(Path.GetExtension(p).TrimStart('.')));

        // When a subtitle is found the other paths are ignored; otherwise all go to the window.
        if (subtitle is not null)
            AddSubtitleFile(subtitle);
        else
            Window.OpenArguments(paths);
    }

    /// <summary>Loads a subtitle file and switches to it.</summary>
    public void AddSubtitleFile(string path) => _ = AddSubtitleFileAsync(path);

    private async Task AddSubtitleFileAsync(string path)
    {
        if (_subtitles is null)
            return;

        // On success the style is reapplied and the file name shown; on failure a message says so.
        if (await _subtitles.AddLocalFileAsync(path, _itemCts.Token))
        {
            ApplySubtitleStyle();
            _overlay?.ShowOsd(Path.GetFileName(path), TimeSpan.FromSeconds(2));
        }
        else
        {
            _overlay?.ShowOsd(Loc.Get("pc_subtitle_failed"), TimeSpan.FromSeconds(2.5));
        }
    }

    /// <summary>The overlay's dialog host, or nothing once the overlay is gone.</summary>
    private readonly record struct DialogHostRef(PlayerOverlay? Overlay)
    {
        /// <summary>
        /// With no overlay the result is null, as if the dialog were cancelled.
        /// </summary>
        public Task<int?> Choose(string title, IReadOnlyList<string> items, int selected = -1)
        {
            if (Overlay is null)
                return Task.FromResult<int?>(null);

            // Activates the overlay so the dialog gets keyboard focus.
            Overlay.Activate();
            return Overlay.Dialogs.ChooseAsync(title, items, selected);
        }

        public async Task Run(string title, IReadOnlyList<(string Label, Func<Task> Action)> items, int selected = -1)
        {
            // The picked index runs its action; a cancel or an out-of-range pick runs nothing.
            var pick = await Choose(title, items.Select(i => i.Label).ToList(), selected);
            if (pick is { } index && index >= 0 && index < items.Count)
                await items[index].Action();
        }
    }
}
