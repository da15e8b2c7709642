using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OSViewer.App.Services;
using OSViewer.Core.Domain;

using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace OSViewer.App.Views;

/// <summary>
/// Renders PDFs with Windows’ own PDF engine (Windows.Data.Pdf), so there is
/// no third-party renderer to ship or to break.
///
/// The document is streamed from disk rather than read into memory: the
/// engine seeks, so only the few pages around the one you are looking at are
/// ever decoded. The local copy is obtained first, with a visible progress
/// indicator.
///
/// Pages are placed in an ordinary vertically scrolling document; only the
/// pages in and next to the viewport are rasterised (at the screen’s DPI, but
/// never past <see cref="MaxPixels"/> per page), and a page whose buffer was
/// released and is visible again is simply drawn again. Zoom goes in steps of
/// 20% from 25 to 500, and Ctrl+wheel zooms. Clicking the page number asks
/// where to go.
/// </summary>
public partial class PdfView : UserControl, IPage
{
    private static OSViewer.App.Services.AppServices Services => App.Services;
    private const double MaxPixels = 4096.0 * 2048;
    private const double PageGap = 12.0;
    private const double MaxZoom = 5.0, MinZoom = 0.25;
    private const int WrongPassword = unchecked((int)0x8007052B);  // ERROR_WRONG_PASSWORD

    private readonly OSViewer.Core.Domain.Source _source;
    private readonly OSViewer.Core.Domain.FileEntry _directory;
    private readonly OSViewer.Core.Domain.FileEntry _file;
    private readonly CancellationTokenSource _life = new();
    /// <summary>The PDF engine renders one page at a time.</summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);

    private FileStream? _fileStream;
    private IRandomAccessStream? _stream;
    private PdfDocument? _document;
    private Slot[] _slots = Array.Empty<Slot>();
    private int _pageIndex;
    private bool _started, _closed, _pumping, _reportedFailure;
    private Fit _fit = Fit.Width;
    private double _zoom = 1.0;
    private double _laidOutWidth = -1, _laidOutHeight = -1;

    public PdfView(OSViewer.Core.Domain.Source source, OSViewer.Core.Domain.FileEntry directory, OSViewer.Core.Domain.FileEntry file)
    {
        InitializeComponent();
        _source = source; _directory = directory; _file = file;
        TitleText.Text = file.Name;

        BackButton.Click += (_, _) => Opener.Window.Back();
        FullscreenButton.Click += (_, _) => ToggleFullscreen();
        OptionsButton.Click += async (_, _) => await ShowOptions();
        IndicatorBox.MouseLeftButtonUp += async (_, _) => await AskPage();
        MouseRightButtonUp += async (_, e) => { e.Handled = true; await ShowOptions(); };
        PreviewKeyDown += OnKey;
        Scroller.PreviewMouseWheel += OnWheel;
        Scroller.ScrollChanged += (_, e) =>
        {
            // A changed viewport (window resized, scroll bar appearing or
            // going) changes the width every page is fitted to, so lay out again.
            if (Math.Abs(Scroller.ViewportWidth - _laidOutWidth) > 0.5 ||
                Math.Abs(Scroller.ViewportHeight - _laidOutHeight) > 0.5) { Relayout(); return; }

            // Horizontal scrolling changes no page, so it is ignored.
            if (e.VerticalChange != 0 || e.ExtentHeightChange != 0) UpdateVisible();
        };
        MouseLeftButtonDown += (_, _) => Focus();
    }

    public void OnShown()
    {
        Opener.Window.DisplayModeChanged += OnDisplayModeChanged;
        OnDisplayModeChanged();
        // Focus here is what every shortcut needs.
        Dispatcher.BeginInvoke(() => Focus(), System.Windows.Threading.DispatcherPriority.Loaded);
        // OnShown runs each time the page comes back. Subscribing and focusing repeat, but the
        // document opens only once.
        if (_started) return;
        _started = true;
        _ = OpenAsync();
    }
    public void OnHidden() { Opener.Window.DisplayModeChanged -= OnDisplayModeChanged; SaveProgress(); }

    public void OnClosed()
    {
        // Closing twice does nothing.
        if (_closed) return;
        Opener.Window.DisplayModeChanged -= OnDisplayModeChanged;
        // Save before _closed is set, because SaveProgress does nothing once the view is closed.
        SaveProgress();
        _closed = true;

        _life.Cancel();
        foreach (var slot in _slots) Release(slot);
        // A view that closes in fullscreen hands the window back in normal mode.
        if (Opener.Window.IsFullscreen) Opener.Window.SetFullscreen(false);

        // The engine still holds the stream while a page is rendering; release
        // it once the render gate is free.
        var stream = _stream; var handle = _fileStream;
        _document = null;
        Services.TrackBackground(Task.Run(async () =>
        {
            // The gate is taken here and never given back. The running render finishes before the
            // streams are disposed, and no later render can reach the disposed stream.
            await _renderGate.WaitAsync();
            stream?.Dispose();
            handle?.Dispose();
        }));
    }

    // ------------------------------------------------------------------ opening

    private async Task OpenAsync()
    {
        var ct = _life.Token;
        ShowStatus(Loc.Get("pcv_loading"));
        try
        {
            // Download progress only shows while nothing is on screen yet.
            var progress = ViewerCommon.DownloadProgress(text => { if (!_closed && _slots.Length == 0) ShowStatus(text); });
            var path = await Services.LocalCopies.ObtainAsync(_source, _file, progress, ct);
            // Open the document and measure its pages off the UI thread.
            (FileStream handle, IRandomAccessStream stream, PdfDocument document, double[] aspects) =
                await Task.Run(async () =>
                {
                    // FileShare.Delete lets the local copy be deleted or replaced while this view
                    // still reads it.
                    var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    try
                    {
                        var stream = file.AsRandomAccessStream();
                        var document = await PdfDocument.LoadFromStreamAsync(stream);
                        var aspects = new double[document.PageCount];
                        for (uint i = 0; i < document.PageCount; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            using var page = document.GetPage(i);
                            var size = page.Size;
                            // Height over width. Pages that report no size get 1.4142, the ISO
                            // A-series ratio.
                            aspects[i] = size.Width > 0 && size.Height > 0 ? size.Height / size.Width : 1.4142;
                        }
                        return (file, stream, document, aspects);
                    }
                    catch
                    {
                        // On success the file handle passes to the caller. On any failure,
                        // including cancellation, it is released here.
                        file.Dispose();
                        throw;
                    }
                }, ct);

            // If the view closed during the await, OnClosed found no stream to release, so the
            // handles just opened are released here.
            if (_closed) { stream.Dispose(); handle.Dispose(); return; }
            _fileStream = handle; _stream = stream; _document = document;
            if (aspects.Length == 0) { ShowStatus(Loc.Get("pdf_error")); return; }

            _slots = aspects.Select((a, i) => new Slot(i, a)).ToArray();
            foreach (var slot in _slots)
            {
                slot.Frame.Child = slot.Image;
                Pages.Children.Add(slot.Frame);
            }
            StatusBox.Visibility = Visibility.Collapsed;
            IndicatorBox.Visibility = Visibility.Visible;

            var stored = Services.Progress.Get(_source.Id, _file.Path);
            // At least one page exists at this point (the empty case returned above). That keeps
            // the clamp range valid. A stored position past the end lands on the last page.
            _pageIndex = (int)Math.Clamp(stored?.Position ?? 0, 0, _slots.Length - 1);
            Relayout();    // measures, then scrolls the wanted page into place
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (_closed) return;
            Services.Log($"pdf {_source.Type} {_file.Path}: {ex}");
            // A wrong password gets its own words rather than the generic error.
            ShowStatus(ex.HResult == WrongPassword ? Loc.Get("pdf_protected") : ViewerCommon.Error(ex, "pdf_error"));
        }
    }

    // ------------------------------------------------------------------ layout

    /// <summary>
    /// Fits pages to the current zoom and scrolls to the page that should be
    /// on screen, by its page number rather than where the bars happened to be.
    /// </summary>
    private void Relayout()
    {
        if (_slots.Length == 0) return;
        var viewportWidth = Scroller.ViewportWidth;
        var viewportHeight = Scroller.ViewportHeight;
        if (viewportWidth <= 0 || viewportHeight <= 0) return;

        // Keep the current page, and the position within it, on screen.
        var anchor = _pageIndex;
        double offset = 0;
        if (_laidOutWidth > 0 && anchor < _slots.Length)
        {
            var pageHeight = _slots[anchor].Frame.Height;
            // Fraction of the anchor page above the viewport top. Top 1000, height 800 and offset
            // 1200 give 0.25, so the same spot stays in view after the zoom.
            if (pageHeight > 0) offset = Math.Clamp((Scroller.VerticalOffset - _slots[anchor].Top) / pageHeight, 0, 1);
        }
        // Store the new viewport size before UpdateLayout below. The ScrollChanged event that the
        // layout pass raises then matches it and does not start Relayout again.
        _laidOutWidth = viewportWidth;
        _laidOutHeight = viewportHeight;
        var m = Pages.Margin;
        var width = Math.Max(100, viewportWidth - m.Left - m.Right);
        // The top margin and one gap are taken off so a fitted page and its gap fit in the
        // viewport. Both sizes have a floor of 100 DIP.
        var height = Math.Max(100, viewportHeight - m.Top - PageGap);
        // The margin is the top of page one; every page's own top is cumulative.
        var nextTop = m.Top;
        foreach (var slot in _slots)
        {
            // Fit page takes the narrower of full width and the width at which the page's height
            // fits the viewport. Width 976, height 676 and aspect 1.4142 give 478.
            var w = _fit == Fit.Width ? width : Math.Min(width, height / slot.Aspect);
            w *= _zoom;
            slot.Frame.Width = w;
            slot.Frame.Height = w * slot.Aspect;
            slot.Top = nextTop;
            nextTop += slot.Frame.Height + PageGap;
        }
        // Measure the resized pages before scrolling to the target.
        Pages.UpdateLayout();
        Scroller.UpdateLayout();

        var target = _slots[anchor];
        Scroller.ScrollToVerticalOffset(target.Top + offset * target.Frame.Height);
        // At or below 100% the pages fit the width, so reset any horizontal offset.
        if (_zoom <= 1.0) Scroller.ScrollToHorizontalOffset(0);
        UpdateVisible();
    }

    private void UpdateVisible()
    {
        if (_slots.Length == 0 || _laidOutWidth < 0) return;
        var top = Scroller.VerticalOffset;
        var bottom = top + Scroller.ViewportHeight;
        var first = FindPage(top);
        var last = FindPage(bottom);
        // The current page is the one at the reading line a third of the way
        // down the viewport.
        _pageIndex = FindPage(top + Scroller.ViewportHeight / 3.0);
        IndicatorText.Text = Loc.Format("pdf_page", _pageIndex + 1, _slots.Length);

        // Slots stay in place whether or not their pixels are resident, so the
        // scroll bar reflects the whole document. Pixels are kept only for the
        // visible pages and two on either side.
        var keepFirst = Math.Max(0, first - 2);
        var keepLast = Math.Min(_slots.Length - 1, last + 2);
        foreach (var slot in _slots)
            if ((slot.Index < keepFirst || slot.Index > keepLast) && slot.RenderedWidth > 0) Release(slot);

        _ = PumpAsync();
    }

    /// <summary>Where a page starts, including the gap above it.</summary>
    private double StartOf(int index) => index == 0 ? 0 : _slots[index].Top - PageGap;

    private int FindPage(double y)
    {
        int lo = 0, hi = _slots.Length - 1;
        // Binary search for the last page whose start is at or above y. It needs Top to increase
        // with the index. The upper midpoint stops the loop from sticking when hi is lo + 1. With
        // no pages it returns 0, so callers check the length first.
        while (lo < hi) { var mid = (lo + hi + 1) / 2; if (StartOf(mid) <= y) lo = mid; else hi = mid - 1; }
        return lo;
    }

    private static void Release(Slot slot)
    {
        // The frame keeps its size so the scroll extent stays the same. A width of 0 marks the
        // page for rendering again.
        slot.Image.Source = null;
        slot.RenderedWidth = 0;
    }

    private int TargetWidth(Slot slot)
    {
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Device pixels. A 800 DIP frame at 150% scaling wants 1200 px.
        var want = slot.Frame.Width * scale;
        // Never past the pixel budget for one page.
        var side = Math.Sqrt(MaxPixels / slot.Aspect);
        return (int)Math.Max(1, Math.Round(Math.Min(want, side)));
    }

    private Slot? NextToRender()
    {
        if (_slots.Length == 0) return null;
        var first = FindPage(Scroller.VerticalOffset);
        var last = FindPage(Scroller.VerticalOffset + Scroller.ViewportHeight);
        // Order: the current page, then the visible pages top to bottom, then one below and one
        // above. Indices past either end are skipped below, and a repeated index does no harm.
        var order = new List<int> { _pageIndex };
        for (var i = first; i <= last; i++) order.Add(i);
        order.Add(last + 1); order.Add(first - 1);
        // A page that failed to render is not tried again.
        foreach (var index in order)
        {
            if (index < 0 || index >= _slots.Length) continue;
            var slot = _slots[index];
            if (slot.Failed) continue;
            var target = TargetWidth(slot);
            // A page whose buffer is within this band of the wanted width is done.
            if (slot.RenderedWidth == 0 || slot.RenderedWidth < target * 0.9 || slot.RenderedWidth > target * 1.6)
                return slot;
        }
        return null;
    }

    /// <summary>One render at a time per document.</summary>
    private async Task PumpAsync()
    {
        // UpdateVisible calls this on every scroll. The flag keeps a single loop running, and the
        // loop finds new work itself through NextToRender.
        if (_pumping) return;
        _pumping = true;
        try
        {
            while (!_closed)
            {
                var slot = NextToRender();
                if (slot is null) return;
                var width = TargetWidth(slot);
                try
                {
                    var bmp = await RenderAsync(slot.Index, width, (int)Math.Round(width * slot.Aspect));
                    if (_closed) return;
                    // A page that scrolled out of range while rendering is not kept.
                    if (slot.Index < FindPage(Scroller.VerticalOffset) - 2 || slot.Index > FindPage(Scroller.VerticalOffset + Scroller.ViewportHeight) + 2) continue;
                    slot.Image.Source = bmp;
                    slot.RenderedWidth = width;
                }
                catch (Exception ex) when (!_closed)
                {
                    slot.Failed = true;
                    Services.Log($"pdf render {slot.Index}: {ex.Message}");
                    if (!_reportedFailure)
                    {
                        _reportedFailure = true;
                        Opener.Window.Toast(Loc.Get("pdf_error"), false);
                    }
                }
            }
        }
        catch (Exception) when (_closed) { }
        finally
        {
            _pumping = false;
        }
    }

    private Task<BitmapSource?> RenderAsync(int index, int width, int height)
    {
        // Take the document before Task.Run. OnClosed nulls the field, but a render already under
        // way keeps its own reference. A render requested after close throws here, and PumpAsync
        // ignores that because _closed is set.
        var document = _document ?? throw new InvalidOperationException("closed");
        var ct = _life.Token;
        return Task.Run(async () =>
        {
            // Rendering and decoding both happen off the UI thread.
            await _renderGate.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                using var page = document.GetPage((uint)index);
                using var output = new InMemoryRandomAccessStream();
                // BMP is lossless, so the decoded bitmap is exactly what was rendered.
                await page.RenderToStreamAsync(output, new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, width),
                    DestinationHeight = (uint)Math.Max(1, height),
                    BackgroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255),
                    BitmapEncoderId = global::Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
                });
                // Rewind after the engine wrote the image, so decoding reads from the first byte.
                output.Seek(0);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image inside EndInit, so the in-memory stream can be
                // disposed when this block returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = output.AsStream();
                bitmap.EndInit();
                // Freezing lets a bitmap built on a pool thread be used by the Image on the UI
                // thread.
                bitmap.Freeze();
                return (BitmapSource?)bitmap;
            }
            finally { _renderGate.Release(); }
        }, ct);
    }

    // ------------------------------------------------------------------ navigation

    private void GoToPage(int index)
    {
        if (_slots.Length == 0) return;
        index = Math.Clamp(index, 0, _slots.Length - 1);
        _pageIndex = index;
        Scroller.ScrollToVerticalOffset(StartOf(index));
    }

    private void StepPage(int delta)
    {
        if (_slots.Length == 0) return;
        // The page underneath the top edge counts as the current one, so a
        // single key stops on every page rather than skipping the one you were half way down.
        var current = Scroller.VerticalOffset;
        var visible = FindPage(current + 1);
        // Going back from more than 4 DIP into a page goes to that page's top first.
        if (delta < 0 && current > StartOf(visible) + 4) { GoToPage(visible); return; }
        GoToPage(visible + delta);
    }

    private void ScrollBy(double dy) => Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + dy);

    private void SetZoom(double zoom)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        // At a limit the clamped value equals the current zoom, so nothing is laid out again and
        // no toast shows.
        if (Math.Abs(zoom - _zoom) < 0.001) return;
        _zoom = zoom;
        Relayout();
        Opener.Window.Toast($"{Math.Round(zoom * 100)}%", false);
    }

    private void SetFit(Fit fit) { _fit = fit; _zoom = 1.0; Relayout(); }

    private async Task AskPage()
    {
        if (_slots.Length == 0) return;
        var raw = await Opener.Window.DialogHost.PromptAsync(Loc.Get("pdf_goto"), (_pageIndex + 1).ToString(), $"1 – {_slots.Length}");
        if (int.TryParse(raw?.Trim(), out var page)) GoToPage(page - 1);
        Focus();
    }

    private async Task ShowOptions()
    {
        if (_slots.Length == 0) return;
        string[] choices = [Loc.Get("pcv_fit_width"), Loc.Get("pcv_fit_page"), Loc.Get("pdf_goto")];
        var pick = await Opener.Window.DialogHost.ChooseAsync(Loc.Get("pcv_options"), choices, _fit == Fit.Width ? 0 : 1);
        switch (pick)
        {
            case 0: SetFit(Fit.Width); break;
            case 1: SetFit(Fit.Page); break;
            case 2: await AskPage(); break;
        }
        Focus();
    }

    // ------------------------------------------------------------------ input

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (_slots.Length == 0) return;
        var mods = Keyboard.Modifiers;

        // Only plain Ctrl is matched here. Ctrl with other modifiers falls through, where only the
        // cases without a modifier test can act on it.
        if (mods == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.Add: case Key.OemPlus: SetZoom(_zoom * 1.2); break;
                case Key.Subtract: case Key.OemMinus: SetZoom(_zoom / 1.2); break;
                case Key.D0: case Key.NumPad0: SetZoom(1.0); break;
                case Key.G: _ = AskPage(); break;
                case Key.Home: GoToPage(0); break;
                case Key.End: GoToPage(_slots.Length - 1); break;
                // Unmatched keys stay unhandled so the window still gets them.
                default: return;
            }
            e.Handled = true;
            return;
        }

        const double step = 64;
        // A screenful less 128 DIP of overlap, never under 64. A 700 DIP viewport scrolls 572.
        double page = Math.Max(step, Scroller.ViewportHeight - 2 * step);
        switch (e.Key)
        {
            case Key.PageDown or Key.Right or Key.MediaNextTrack when mods == ModifierKeys.None: StepPage(1); break;
            case Key.PageUp or Key.Left or Key.MediaPreviousTrack when mods == ModifierKeys.None: StepPage(-1); break;
            case Key.Home when mods == ModifierKeys.None: GoToPage(0); break;
            case Key.End when mods == ModifierKeys.None: GoToPage(_slots.Length - 1); break;
            case Key.Down when mods == ModifierKeys.None: ScrollBy(step); break;
            case Key.Up when mods == ModifierKeys.None: ScrollBy(-step); break;
            // Space is matched under any modifiers: Shift scrolls back, anything else scrolls
            // forward.
            case Key.Space: ScrollBy(mods == ModifierKeys.Shift ? -page : page); break;
            case Key.Enter when mods == ModifierKeys.None: SetFit(_fit == Fit.Width ? Fit.Page : Fit.Width); break;
            case Key.F or Key.F11 when mods == ModifierKeys.None: ToggleFullscreen(); break;
            // Escape leaves the fullscreen this view set before the window sees it.
            case Key.Escape when Opener.Window.IsFullscreen: Opener.Window.SetFullscreen(false); break;
            case Key.Apps: _ = ShowOptions(); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl+wheel zooms; the plain wheel is left to the ScrollViewer.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        // One wheel notch (120) is one 1.2× step. Two notches down divide by 1.44.
        SetZoom(_zoom * Math.Pow(1.2, e.Delta / 120.0));
    }

    private void ToggleFullscreen() => Opener.Window.SetFullscreen(!Opener.Window.IsFullscreen);

    private void OnDisplayModeChanged()
    {
        var full = Opener.Window.IsFullscreen;
        Header.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        FullscreenButton.Content = Icons.Named(full ? "fullscreen_exit" : "fullscreen");
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusBox.Visibility = Visibility.Visible;
    }

    private void SaveProgress()
    {
        if (_slots.Length == 0 || _closed) return;
        var mark = PlaybackProgress.Record(_source.Id, _directory, _file, _pageIndex, _slots.Length, MediaKind.Document, false, 0);
        if (mark is null) return;
        try { Services.Progress.Save(mark); } catch (Exception ex) { Services.Log("pdf progress: " + ex.Message); }
    }

    // ------------------------------------------------------------------ page

    private sealed class Slot(int index, double aspect)
    {
        public int Index { get; } = index;
        public double Aspect { get; } = aspect;
        /// <summary>
        /// The bottom margin equals PageGap, matching the step Relayout adds between page tops.
        /// </summary>
        public Border Frame { get; } = new() { Background = Brushes.White, Margin = new(0, 0, 0, PageGap) };
        /// <summary>
        /// Fill stretches the rounded bitmap over the exact frame size.
        /// </summary>
        public Image Image { get; } = new() { Stretch = Stretch.Fill };
        public int RenderedWidth { get; set; }
        public bool Failed { get; set; }
        public double Top { get; set; }
    }

    private enum Fit { Width, Page }
}
