using System.IO;
using OSViewer.App.Controls;
using OSViewer.App.Services;
using OSViewer.App.Views;
using OSViewer.Core.Domain;

namespace OSViewer.App;

/// <summary>
/// The one window. Pages form a stack and are kept alive while they are on it: the page on top is
/// visible, the ones below are hidden, and a page's life ends only when it is popped or the window
/// closes (see <see cref="IPage"/>). The window also owns the display modes — full screen,
/// picture-in-picture and always on top — which the viewers switch.
/// </summary>
public partial class MainWindow : Window
{
    private readonly List<FrameworkElement> _pages = [];
    private bool _minimized;
    private bool _alwaysOnTop;
    // The normal window's place and frame, kept while full screen or picture-in-picture is on.
    private Rect _normalBounds;
    private WindowState _normalState;
    private WindowStyle _normalStyle;
    private ResizeMode _normalResize;

    public MainWindow()
    {
        InitializeComponent();
        OnLanguageChanged();
        Loc.Changed += OnLanguageChanged;
        Drop += OnDrop;
        Navigate(new HomeView());
    }

    /// <summary>Raised when full screen, picture-in-picture or always on top changes.</summary>
    public event Action? DisplayModeChanged;

    public DialogHost DialogHost => Dialogs;

    public FrameworkElement? CurrentPage => _pages.Count > 0 ? _pages[^1] : null;

    public bool IsFullscreen { get; private set; }

    public bool IsPip { get; private set; }

    /// <summary>The user's choice; the window is also on top while it is picture-in-picture.</summary>
    public bool AlwaysOnTop
    {
        get => _alwaysOnTop;
        set
        {
            _alwaysOnTop = value;
            Topmost = value || IsPip;
            DisplayModeChanged?.Invoke();
        }
    }

    // ---- pages ----

    /// <summary>Puts a page on top; the page below is hidden and kept.</summary>
    public void Navigate(FrameworkElement page)
    {
        var below = CurrentPage;
        _pages.Add(page);
        PageHost.Children.Add(page);
        if (below is not null)
        {
            below.Visibility = Visibility.Collapsed;
            (below as IPage)?.OnHidden();
        }
        ShowPage(page);
    }

    /// <summary>Puts a page in place of the current one, which is closed.</summary>
    public void Replace(FrameworkElement page)
    {
        if (CurrentPage is { } current)
        {
            _pages.RemoveAt(_pages.Count - 1);
            ClosePage(current);
        }
        _pages.Add(page);
        PageHost.Children.Add(page);
        ShowPage(page);
    }

    /// <summary>The page goes back within itself when it can; otherwise it is popped.</summary>
    public void Back()
    {
        if (CurrentPage is IPage page && page.OnBack()) return;
        Pop();
    }

    /// <summary>Closes the current page and shows the one below. The first page is never popped.</summary>
    public void Pop()
    {
        if (_pages.Count <= 1) return;
        var top = _pages[^1];
        _pages.RemoveAt(_pages.Count - 1);
        ClosePage(top);
        ShowPage(_pages[^1]);
    }

    /// <summary>Closes every page, top first. Runs once; later calls find no pages.</summary>
    public void CloseAll()
    {
        while (_pages.Count > 0)
        {
            var top = _pages[^1];
            _pages.RemoveAt(_pages.Count - 1);
            ClosePage(top);
        }
    }

    private void ShowPage(FrameworkElement page)
    {
        page.Visibility = Visibility.Visible;
        // A minimized window shows nothing; the page is told when the window comes back.
        if (!_minimized) (page as IPage)?.OnShown();
    }

    private void ClosePage(FrameworkElement page)
    {
        page.Visibility = Visibility.Collapsed;
        // Told while still in the window, which it may yet touch (a player leaving full screen).
        (page as IPage)?.OnClosed();
        PageHost.Children.Remove(page);
    }

    /// <summary>A short message at the bottom; the player shows it over the video while it is the page.</summary>
    public void Toast(string message, bool longer = false)
    {
        if (CurrentPage is PlayerView player && player.ShowToast(message, longer)) return;
        ToastView.Show(message, longer);
    }

    /// <summary>
    /// Opens the first of the paths that exists: a folder in the browser, a file in the view for its
    /// kind, both on this computer.
    /// </summary>
    public void OpenArguments(string[] paths)
    {
        foreach (var path in paths)
        {
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (Directory.Exists(full))
            {
                Navigate(new BrowserView(Source.Local, LocalEntries.Folder(full)));
                return;
            }
            if (File.Exists(full))
            {
                Opener.Open(this, Source.Local, LocalEntries.Folder(Path.GetDirectoryName(full)!),
                    LocalEntries.File(new FileInfo(full)));
                return;
            }
        }
    }

    // ---- display modes ----

    public void SetFullscreen(bool on) => SetMode(on, !on && IsPip);

    public void SetPip(bool on) => SetMode(!on && IsFullscreen, on);

    private void SetMode(bool fullscreen, bool pip)
    {
        if (fullscreen == IsFullscreen && pip == IsPip) return;
        if (!IsFullscreen && !IsPip)
        {
            _normalBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            _normalState = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            _normalStyle = WindowStyle;
            _normalResize = ResizeMode;
        }
        IsFullscreen = fullscreen;
        IsPip = pip;
        // Maximizing again after the frame is gone is what covers the taskbar.
        WindowState = WindowState.Normal;
        if (fullscreen)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else if (pip)
        {
            // A small frameless window in the corner of the work area, 16:9.
            var area = SystemParameters.WorkArea;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Width = 480;
            Height = 270;
            Left = area.Right - Width - 24;
            Top = area.Bottom - Height - 24;
        }
        else
        {
            WindowStyle = _normalStyle;
            ResizeMode = _normalResize;
            Left = _normalBounds.Left;
            Top = _normalBounds.Top;
            Width = _normalBounds.Width;
            Height = _normalBounds.Height;
            WindowState = _normalState;
        }
        Topmost = AlwaysOnTop || IsPip;
        DisplayModeChanged?.Invoke();
    }

    // ---- input and window events ----

    /// <summary>
    /// The page sees each key first, before its focused control. Keys it leaves and nothing in it
    /// takes come back in <see cref="OnKeyDown"/>.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // An open dialog owns the keyboard.
        if (e.Handled || Dialogs.IsOpen) return;
        if (CurrentPage is IPage page && page.OnKey(e)) e.Handled = true;
    }

    /// <summary>Backspace, Escape, the Back key and Alt+Left go back, unless a control took them.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Dialogs.IsOpen) return;
        var altLeft = e.Key == Key.System && e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt;
        if (e.Key is Key.Escape or Key.Back or Key.BrowserBack || altLeft)
        {
            Back();
            e.Handled = true;
        }
    }

    /// <summary>The mouse's back button goes back too.</summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Handled || e.ChangedButton != MouseButton.XButton1 || Dialogs.IsOpen) return;
        Back();
        e.Handled = true;
    }

    /// <summary>Dropped files go to the player while it plays, and are opened otherwise.</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        if (CurrentPage is PlayerView player) player.OnFilesDropped(paths);
        else OpenArguments(paths);
    }

    /// <summary>Minimizing hides the page, so a player pauses; restoring shows it again.</summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        var minimized = WindowState == WindowState.Minimized;
        if (minimized == _minimized) return;
        _minimized = minimized;
        if (CurrentPage is IPage page)
        {
            if (minimized) page.OnHidden();
            else page.OnShown();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        Loc.Changed -= OnLanguageChanged;
        CloseAll();
    }

    private void OnLanguageChanged() =>
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}
