/*
 * Shows the images of one folder one at a time, with paging, zoom, pan, turning, a slideshow and
 * fullscreen. StartAsync builds the list once. Show picks an index and starts LoadAsync, which
 * gets a local copy, reads the stored turn, decodes a downsampled bitmap off the UI thread and
 * then prefetches the next file. Each Show cancels the previous load through _load, and callbacks
 * compare against _load so that a stale load cannot touch the screen. The host calls OnShown,
 * OnHidden and OnClosed; hiding during a load sets _resumeOnShown so that the image is loaded
 * again on return.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.App.Views;

/// <summary>
/// Single-image viewer. The photos of a folder are flipped through, zoomed and
/// turned; a turn the user makes is stored per file. An image still downloading
/// shows its progress in the status box.
/// </summary>
public partial class ImageView : UserControl, IPage
{
    /// <summary>
    /// The slideshow waits SlideshowMs after each image. FlipSettleMs delays a load that replaces
    /// one still running, so fast paging only downloads where the user stops.
    /// </summary>
    private const int SlideshowMs = 5000;
    private const int FlipSettleMs = 200;

    /// <summary>Decode at most this many pixels per image.</summary>
    private const long MaxPixels = 16_777_216;

    /// <summary>
    /// Upper clamp for ZoomTo; zoom 1 means the picture fits the stage.
    /// </summary>
    private const double MaxZoom = 8;

    private static AppServices Services => App.Services;

    /// <summary>Decodes run one at a time.</summary>
    private static readonly SemaphoreSlim Decoder = new(1, 1);

    private readonly Source _source;
    private readonly FileEntry _directory;
    private readonly FileEntry _file;
    /// <summary>
    /// Cancelled only in OnClosed; it ends the list loading in StartAsync.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// One per view, shared by the visible load and the prefetch, so they never download at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _downloads = new(1, 1);
    private readonly DispatcherTimer _hideInfo = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _hideControls = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _showLoading = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer _nextSlide = new() { Interval = TimeSpan.FromMilliseconds(SlideshowMs) };

    /// <summary>
    /// List handed in by the caller; StartAsync takes it once and clears the field.
    /// </summary>
    private IReadOnlyList<FileEntry>? _siblings;
    private IReadOnlyList<FileEntry> _images = [];
    /// <summary>
    /// Task of the latest LoadAsync. Its completion decides the flip delay, whether Rotate is
    /// allowed and whether OnHidden marks a resume.
    /// </summary>
    private Task _loadTask = Task.CompletedTask;
    /// <summary>
    /// Token source of the current load, compared by reference so that older loads leave the status
    /// and loading timer alone.
    /// </summary>
    private CancellationTokenSource? _load;
    private CancellationTokenSource? _prefetch;
    /// <summary>
    /// File the running prefetch is fetching, so Show can keep it going when that same file is
    /// requested.
    /// </summary>
    private FileEntry? _prefetching;
    private int _index;
    /// <summary>
    /// User turn in degrees (0, 90, 180 or 270), applied on top of the EXIF orientation already
    /// baked into the bitmap.
    /// </summary>
    private int _rotation;
    private double _zoom = 1;
    /// <summary>
    /// Offset from the stage centre in stage pixels, clamped in ApplyTransform.
    /// </summary>
    private Vector _pan;
    private Point? _dragFrom;
    private Vector _panAtDrag;
    private Point _lastMouse;
    private bool _slideshow;
    private bool _started;
    private bool _closed;
    private bool _resumeOnShown;
    /// <summary>
    /// Held only while the slideshow runs; released when it stops.
    /// </summary>
    private IDisposable? _awake;

    public ImageView(Source source, FileEntry directory, FileEntry file, IReadOnlyList<FileEntry>? siblings)
    {
        InitializeComponent();
        _source = source;
        _directory = directory;
        _file = file;
        _siblings = siblings;

        _hideInfo.Tick += (_, _) => { _hideInfo.Stop(); InfoBox.Visibility = Visibility.Collapsed; };
        _hideControls.Tick += (_, _) => HideControls();
        // The loading text appears only if a load lasts past 300 ms, and never replaces download
        // progress.
        _showLoading.Tick += (_, _) =>
        {
            _showLoading.Stop();
            // A download already shows its own progress in the status box.
            if (StatusBox.Visibility != Visibility.Visible)
                ShowStatus(Loc.Get("pcv_loading"));
        };
        // The slideshow wraps from the last image to the first, unlike Step.
        _nextSlide.Tick += (_, _) =>
        {
            _nextSlide.Stop();
            if (_slideshow && _images.Count > 0)
                Show(_index + 1 < _images.Count ? _index + 1 : 0);
        };

        PreviousButton.Click += (_, _) => Step(-1);
        NextButton.Click += (_, _) => Step(1);
        RotateButton.Click += (_, _) => Rotate(90);
        SlideshowButton.Click += (_, _) => SetSlideshow(!_slideshow);
        FullscreenButton.Click += (_, _) => ToggleFullscreen();
        CloseButton.Click += (_, _) => Opener.Window.Back();

        PreviewKeyDown += OnKey;
        SizeChanged += (_, _) => ApplyTransform();
        Stage.MouseWheel += OnWheel;
        Stage.MouseLeftButtonDown += OnMouseDown;
        Stage.MouseLeftButtonUp += (_, _) => EndDrag();
        // Capture taken away by the system ends any drag, so a later move does not pan.
        Stage.LostMouseCapture += (_, _) => _dragFrom = null;
        Stage.MouseMove += OnMouseMove;
        Stage.MouseRightButtonUp += (_, e) => { ToggleInfo(); e.Handled = true; };
    }

    public void OnShown()
    {
        Opener.Window.DisplayModeChanged += OnDisplayModeChanged;
        UpdateFullscreenIcon();
        // Loaded/Focus do not fire when a hidden page is pulled in, so take the keyboard here.
        Dispatcher.BeginInvoke(() => Focus(), DispatcherPriority.Loaded);
        // The first show starts the list load; later shows reload only an image whose load
        // OnHidden interrupted.
        if (!_started)
        {
            _started = true;
            _ = StartAsync();
        }
        else if (_resumeOnShown)
        {
            _resumeOnShown = false;
            Show(_index);
        }
    }

    public void OnHidden()
    {
        Opener.Window.DisplayModeChanged -= OnDisplayModeChanged;
        SetSlideshow(false);
        // A finished image stays on screen while hidden; only an unfinished load is cancelled and
        // marked for resume.
        if (!_loadTask.IsCompleted)
        {
            _load?.Cancel();
            _resumeOnShown = true;
        }
        CancelPrefetch();
    }

    public void OnClosed()
    {
        // Set first, so that SetSlideshow skips its toast and a StartAsync or Show still pending
        // returns early.
        _closed = true;
        Opener.Window.DisplayModeChanged -= OnDisplayModeChanged;
        SetSlideshow(false);
        _life.Cancel();
        _load?.Cancel();
        CancelPrefetch();
        _hideInfo.Stop();
        _hideControls.Stop();
        _showLoading.Stop();
        Picture.Source = null;
        Cursor = null;
        if (Opener.Window.IsFullscreen)
            Opener.Window.SetFullscreen(false);
    }

    private async Task StartAsync()
    {
        var selection = _siblings;
        _siblings = null;
        // Without a caller list, a loading status covers the wait while the list is built.
        if (selection is null)
            ShowStatus(Loc.Get("pcv_loading"));
        ViewerPlaylist playlist;
        try
        {
            playlist = await ViewerPlaylist.LoadAsync(Services.FileSystems, Services.Settings, _source,
                _directory, _file, selection, _life.Token, e => Services.Log($"image list {_source.Type} {_directory.Path}: {e.Message}"));
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested)
        {
            return;
        }
        // The view may have been closed during the await, even without _life being cancelled yet.
        if (_closed)
            return;

        if (selection is null)
            StatusBox.Visibility = Visibility.Collapsed;
        _images = playlist.Files;

        // If another page is on top, the index is only remembered; OnShown shows it later.
        if (ReferenceEquals(Opener.Window.CurrentPage, this))
            Show(playlist.FileIndex);
        else
        {
            _index = playlist.FileIndex;
            _resumeOnShown = true;
        }
    }

    /// <summary>
    /// Stops at both ends; out-of-range steps are ignored.
    /// </summary>
    private void Step(int delta)
    {
        var next = _index + delta;
        if (next < 0 || next >= _images.Count)
            return;
        Show(next);
    }

    private void Show(int position)
    {
        if (_images.Count == 0 || _closed)
            return;
        // Clamp keeps a stale position in range; for example, position 7 with 5 images shows index
        // 4.
        _index = Math.Clamp(position, 0, _images.Count - 1);
        // Reset before LoadAsync reads the stored turn of the new file.
        _rotation = 0;
        var file = _images[_index];

        InfoText.Text = $"{file.Name}\n{Loc.Format("pdf_page", _index + 1, _images.Count)}";
        FlashInfo();
        StatusBox.Visibility = Visibility.Collapsed;
        _showLoading.Stop();
        _showLoading.Start();
        _nextSlide.Stop();
        PreviousButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _images.Count - 1;

        // True when the previous image is still loading, which makes LoadAsync wait FlipSettleMs
        // first.
        var flipping = !_loadTask.IsCompleted;
        _load?.Cancel();
        // A prefetch of this very file keeps running; LoadAsync then waits for it on _downloads.
        if (!Equals(_prefetching, file))
            CancelPrefetch();
        var cts = new CancellationTokenSource();
        _load = cts;
        _loadTask = LoadAsync(file, flipping, cts);
    }

    private async Task LoadAsync(FileEntry file, bool flipping, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            if (flipping)
                await Task.Delay(FlipSettleMs, ct);

            // Progress is shown only while this load is still the current one and not cancelled.
            var progress = ViewerCommon.DownloadProgress(text =>
            {
                if (ReferenceEquals(_load, cts) && !ct.IsCancellationRequested)
                    ShowStatus(text);
            });
            await _downloads.WaitAsync(ct);
            string local;
            try
            {
                local = await Services.LocalCopies.ObtainAsync(_source, file, progress, ct);
            }
            finally
            {
                _downloads.Release();
            }

            // The stored turn is read on the thread pool before decoding.
            var degrees = await Task.Run(() => Services.ViewState.Rotation(_source.Id, file.Path), ct);
            var (maxWidth, maxHeight) = ViewerCommon.ScreenPixels(this);
            // Decoder is static, so decodes are serialized across every open viewer, not just this
            // one.
            await Decoder.WaitAsync(ct);
            BitmapSource decoded;
            try
            {
                decoded = await Task.Run(() => Decode(local, maxWidth, maxHeight), ct);
            }
            finally
            {
                Decoder.Release();
            }
            // Task.Run's token only stops a task that has not started, so a decode that finished
            // after cancellation is dropped here.
            ct.ThrowIfCancellationRequested();

            StatusBox.Visibility = Visibility.Collapsed;
            _rotation = degrees;
            _zoom = 1;
            _pan = default;
            Picture.Source = decoded;
            ApplyTransform();
            // The next file is fetched only after this one is on screen.
            Prefetch(_index + 1);
            if (_slideshow)
                _nextSlide.Start();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            // A failure that arrives after cancellation is treated like a cancellation and stays
            // silent.
            if (ct.IsCancellationRequested)
                return;
            Services.Log($"image {_source.Type} {file.Path}: {e.Message}");
            Picture.Source = null;
            ShowStatus(ViewerCommon.Error(e, "image_error"));
            // A failed image still lets the slideshow move on.
            if (_slideshow)
                _nextSlide.Start();
        }
        finally
        {
            // Only the current load stops the loading timer; a cancelled older load must not stop
            // the timer started for the new one.
            if (ReferenceEquals(_load, cts))
                _showLoading.Stop();
        }
    }

    /// <summary>Fetches the next image while this one is on screen, so flipping is instant.</summary>
    private void Prefetch(int position)
    {
        if (position < 0 || position >= _images.Count)
            return;
        var file = _images[position];
        CancelPrefetch();
        var cts = new CancellationTokenSource();
        _prefetch = cts;
        _prefetching = file;
        var task = PrefetchAsync();
        Services.TrackBackground(task);
        // Runs on the UI thread and clears the marker only if no newer prefetch replaced it.
        task.ContinueWith(_ =>
        {
            if (Equals(_prefetching, file))
                _prefetching = null;
        }, TaskScheduler.FromCurrentSynchronizationContext());

        async Task PrefetchAsync()
        {
            try
            {
                await _downloads.WaitAsync(cts.Token);
                try
                {
                    await Services.LocalCopies.ObtainAsync(_source, file, null, cts.Token);
                }
                finally
                {
                    _downloads.Release();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void CancelPrefetch()
    {
        _prefetch?.Cancel();
        _prefetch = null;
        _prefetching = null;
    }

    /// <summary>
    /// Decodes downsampled to the screen and rotated by the EXIF tag, so a photo
    /// shows upright without its full pixel count ever being materialised.
    /// </summary>
    private static BitmapSource Decode(string path, int maxWidth, int maxHeight)
    {
        int width;
        int height;
        int exif;
        // The first pass opens the file with DelayCreation to read size and orientation without
        // decoding pixels.
        using (var stream = File.OpenRead(path))
        {
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            width = frame.PixelWidth;
            height = frame.PixelHeight;
            exif = ExifDegrees(frame);
        }

        // For example, a 4000x3000 photo on a 1920x1080 screen gives upright min(0.48, 0.36) =
        // 0.36 and turned min(0.64, 0.27) = 0.27, so the ratio is 0.36.
        var ratio = FitScale(width, height, maxWidth, maxHeight);

        // Never decode more than MaxPixels, whatever the file claims.
        var pixelCount = (double)width * ratio * height * ratio;
        // For example, a 10000x10000 image on a 7680x4320 screen gives ratio 0.432, which is
        // 4320x4320 = 18,662,400 pixels. Scaling by sqrt(16,777,216 / 18,662,400), which is about
        // 0.948, gives 4096x4096.
        if (pixelCount > MaxPixels)
            ratio *= Math.Sqrt(MaxPixels / pixelCount);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.UriSource = new Uri(path);
        // Only the width is set, so WPF derives the height from the aspect ratio. A ratio of 1
        // decodes at full size.
        if (ratio < 1)
            bitmap.DecodePixelWidth = Math.Max(1, (int)Math.Round(width * ratio));
        bitmap.EndInit();
        // Freezing lets the bitmap built on the pool thread be used on the UI thread.
        bitmap.Freeze();

        if (exif == 0)
            return bitmap;
        var oriented = new TransformedBitmap(bitmap, new System.Windows.Media.RotateTransform(exif));
        oriented.Freeze();
        return oriented;
    }

    /// <summary>The largest scale, 0-1, that lets the bitmap fit the viewport upright or turned.</summary>
    private static double FitScale(int width, int height, int maxWidth, int maxHeight)
    {
        // Zero or negative dimensions skip downscaling.
        if (width <= 0 || height <= 0)
            return 1;
        var normal = Math.Min((double)maxWidth / width, (double)maxHeight / height);
        var rotated = Math.Min((double)maxWidth / height, (double)maxHeight / width);
        // Takes the better of the upright and quarter-turned fits, capped at 1 so that small
        // images are never upscaled at decode.
        return Math.Min(1, Math.Max(normal, rotated));
    }

    /// <summary>Degrees the orientation tag says the image is stored turned; zero when it has none.</summary>
    private static int ExifDegrees(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata { } meta &&
                meta.GetQuery("System.Photo.Orientation") is ushort orientation)
            {
                // Values 3, 6 and 8 are the plain rotations; mirrored orientations and unknown
                // values give 0.
                return orientation switch
                {
                    3 => 180,
                    6 => 90,
                    8 => 270,
                    _ => 0,
                };
            }
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or ArgumentException)
        {
        }
        return 0;
    }

    private void Rotate(int delta)
    {
        // While the next photo loads, the picture on screen is the previous one, and its turn
        // would be saved under the new file.
        if (Picture.Source is null || !_loadTask.IsCompleted)
            return;
        // Keeps the result in 0-359; for example, 0 - 90 gives (-90 % 360 + 360) % 360 = 270.
        _rotation = ((_rotation + delta) % 360 + 360) % 360;
        _pan = default;
        ApplyTransform();
        if (_images.ElementAtOrDefault(_index) is not { } file)
            return;
        // Copied to locals so the background save uses this turn even if the user turns again.
        var degrees = _rotation;
        var sourceId = _source.Id;
        Services.TrackBackground(Task.Run(() => Services.ViewState.SetRotation(sourceId, file.Path, degrees)));
    }

    /// <summary>
    /// Fits the rotated image in the viewport, then applies zoom, pan and the stored
    /// rotation. The bitmap is oriented once at decode so its size is upright.
    /// </summary>
    private void ApplyTransform()
    {
        if (Picture.Source is not { } source)
            return;
        var viewW = Stage.ActualWidth;
        var viewH = Stage.ActualHeight;
        var imageW = source.Width;
        var imageH = source.Height;
        if (viewW <= 0 || viewH <= 0 || imageW <= 0 || imageH <= 0)
            return;

        // baseScale fits the upright image. For a quarter turn, scale is the turned fit over
        // baseScale. For example, a 2000x1000 image in a 1000x500 stage gives baseScale 0.5, a
        // turned fit of 0.25 and a scale of 0.5.
        var baseScale = Math.Min(viewW / imageW, viewH / imageH);
        var scale = (_rotation % 180 == 0 ? 1.0 : Math.Min(viewW / imageH, viewH / imageW) / baseScale) * _zoom;
        PictureScale.ScaleX = scale;
        PictureScale.ScaleY = scale;
        PictureRotate.Angle = _rotation;

        // Panning is allowed only while it would fill the viewport.
        var shownWidth = (_rotation % 180 == 0 ? imageW : imageH) * baseScale * scale;
        var shownHeight = (_rotation % 180 == 0 ? imageH : imageW) * baseScale * scale;
        // Pan may move half the overflow each way. Zoom 2 on the example above shows 2000x1000 in
        // 1000x500, so the limits are 500 and 250; with no overflow the limit is 0 and pan
        // recenters.
        var limitX = Math.Max(0, (shownWidth - viewW) / 2);
        var limitY = Math.Max(0, (shownHeight - viewH) / 2);
        _pan = new Vector(Math.Clamp(_pan.X, -limitX, limitX), Math.Clamp(_pan.Y, -limitY, limitY));
        PicturePan.X = _pan.X;
        PicturePan.Y = _pan.Y;

        Picture.Cursor = _zoom > 1 ? Cursors.SizeAll : null;
    }

    /// <summary>Zooms to a level, keeping the point under the cursor fixed.</summary>
    private void ZoomTo(double zoom, Point? at = null)
    {
        zoom = Math.Clamp(zoom, 1, MaxZoom);
        // Changes below 0.001 are ignored.
        if (Picture.Source is null || Math.Abs(zoom - _zoom) < 0.001)
            return;

        if (zoom <= 1)
            _pan = default;
        else if (at is { } anchor)
        {
            var centre = new Point(Stage.ActualWidth / 2, Stage.ActualHeight / 2);
            var offset = (Vector)(anchor - centre);
            // Keeps the image point under the cursor still. For example, a cursor 100 px right of
            // centre with pan 0, zoomed from 1 to 2, gives pan 100 - 100 * 2 = -100.
            _pan = offset - (offset - _pan) * (zoom / _zoom);
        }
        else
            _pan *= zoom / _zoom;

        _zoom = zoom;
        ApplyTransform();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // Alt combinations report Key.System; the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (modifiers == ModifierKeys.Control)
        {
            switch (key)
            {
                case Key.Add or Key.OemPlus:
                    ZoomTo(_zoom * 1.25);
                    break;
                case Key.Subtract or Key.OemMinus:
                    ZoomTo(_zoom / 1.25);
                    break;
                case Key.D0 or Key.NumPad0:
                    ZoomTo(1);
                    break;
                default:
                    return;
            }
            e.Handled = true;
            return;
        }
        // Shift is accepted so that Shift+R turns the other way; other modifiers go to the host.
        if (modifiers is not (ModifierKeys.None or ModifierKeys.Shift))
            return;
        switch (key)
        {
            case Key.Left or Key.PageUp or Key.MediaPreviousTrack:
                Step(-1);
                break;
            case Key.Right or Key.PageDown or Key.MediaNextTrack:
                Step(1);
                break;
            case Key.Home:
                if (_index > 0)
                    Show(0);
                break;
            case Key.End:
                if (_index < _images.Count - 1)
                    Show(_images.Count - 1);
                break;
            case Key.Up:
                Rotate(-90);
                break;
            case Key.Down:
                Rotate(90);
                break;
            case Key.R:
                Rotate(modifiers == ModifierKeys.Shift ? -90 : 90);
                break;
            case Key.Space or Key.MediaPlayPause:
                SetSlideshow(!_slideshow);
                break;
            case Key.Enter:
                ToggleInfo();
                break;
            case Key.F or Key.F11:
                ToggleFullscreen();
                break;
            // Escape is handled only in fullscreen; otherwise the host gets it.
            case Key.Escape when Opener.Window.IsFullscreen:
                Opener.Window.SetFullscreen(false);
                break;
            // Every other key is left to the host.
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Plain wheel flips through the photos, Ctrl+wheel zooms where the cursor is.</summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // One notch is Delta 120, so each notch zooms by 1.25, anchored at the cursor.
            ZoomTo(_zoom * Math.Pow(1.25, e.Delta / 120.0), e.GetPosition(Stage));
            return;
        }
        // Wheel down (negative delta) goes to the next image.
        Step(e.Delta < 0 ? 1 : -1);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        if (e.ClickCount == 2)
        {
            // The first click of a double-click may have started a drag, so it is ended before
            // fullscreen toggles.
            EndDrag();
            ToggleFullscreen();
            e.Handled = true;
            return;
        }
        // Nothing to pan at zoom one.
        if (_zoom <= 1)
            return;
        _dragFrom = e.GetPosition(Stage);
        _panAtDrag = _pan;
        Stage.CaptureMouse();
        e.Handled = true;
    }

    private void EndDrag()
    {
        _dragFrom = null;
        if (Stage.IsMouseCaptured)
            Stage.ReleaseMouseCapture();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(Stage);
        if (_dragFrom is { } start)
        {
            // Pan follows the total mouse travel since the press; ApplyTransform then clamps it.
            _pan = _panAtDrag + (position - start);
            ApplyTransform();
            return;
        }
        // Tracking ignores jitter smaller than two pixels.
        if ((position - _lastMouse).Length < 2)
            return;
        _lastMouse = position;
        ShowControls();
    }

    private void ShowControls()
    {
        Toolbar.Visibility = Visibility.Visible;
        if (_images.Count > 0)
            FlashInfo();
        Cursor = null;
        _hideControls.Stop();
        // Restarting the timer keeps the toolbar up for 3 s after the last movement.
        _hideControls.Start();
    }

    private void HideControls()
    {
        _hideControls.Stop();
        // Never under the pointer, so the buttons cannot vanish mid-click.
        if (Toolbar.IsMouseOver)
        {
            _hideControls.Start();
            return;
        }
        Toolbar.Visibility = Visibility.Collapsed;
        // The pointer is hidden only in fullscreen.
        if (Opener.Window.IsFullscreen)
            Cursor = Cursors.None;
    }

    private void ToggleInfo()
    {
        if (InfoBox.Visibility == Visibility.Visible)
        {
            _hideInfo.Stop();
            InfoBox.Visibility = Visibility.Collapsed;
        }
        else
            FlashInfo();
    }

    private void FlashInfo()
    {
        InfoBox.Visibility = Visibility.Visible;
        _hideInfo.Stop();
        _hideInfo.Start();
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusBox.Visibility = Visibility.Visible;
    }

    /// <summary>Flips to a new photo every five seconds and keeps the display awake.</summary>
    private void SetSlideshow(bool enabled)
    {
        // Repeated calls with the same state do nothing, so no second wake lock is taken and no
        // toast is repeated.
        if (_slideshow == enabled)
            return;
        _slideshow = enabled;
        _nextSlide.Stop();
        if (enabled)
            _awake ??= Power.Acquire();
        else
        {
            _awake?.Dispose();
            _awake = null;
        }
        SlideshowButton.Content = Icons.Named(enabled ? "pause" : "play");
        if (enabled)
        {
            _nextSlide.Start();
            Opener.Window.Toast(Loc.Get("slideshow_on"), false);
        }
        else if (!_closed)
        {
            Opener.Window.Toast(Loc.Get("slideshow_off"), false);
        }
    }

    private void ToggleFullscreen()
    {
        Opener.Window.SetFullscreen(!Opener.Window.IsFullscreen);
    }

    private void OnDisplayModeChanged()
    {
        UpdateFullscreenIcon();
        // Brings back a pointer that HideControls hid in fullscreen.
        if (!Opener.Window.IsFullscreen)
            Cursor = null;
    }

    private void UpdateFullscreenIcon()
    {
        FullscreenButton.Content = Icons.Named(Opener.Window.IsFullscreen ? "fullscreen_exit" : "fullscreen");
    }
}
