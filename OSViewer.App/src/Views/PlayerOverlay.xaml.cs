/*
 * A WPF window that the host positions over a video area to show transport controls and a short
 * on-screen message, forwarding mouse, keyboard, drag-and-drop and button input to the given
 * PlayerView. Three dispatcher timers drive it: one hides the controls and cursor after a period
 * without mouse movement, one clears the message, and one holds back a single click for the system
 * double-click time. That delay lets a double click toggle fullscreen instead of pause. The host
 * calls Track with a device-pixel rectangle to move and resize the overlay, which also collapses
 * secondary controls at narrow widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OSViewer.App.Controls;

namespace OSViewer.App.Views;

public partial class PlayerOverlay : Window
{
    private static readonly TimeSpan HideAfter = TimeSpan.FromSeconds(5);

    private readonly PlayerView _player;
    private readonly DispatcherTimer _hideTimer;
    private readonly DispatcherTimer _osdTimer;
    /// <summary>
    /// Holds back a single click on the video surface; if no second click arrives before the system
    /// double-click time runs out, the tick toggles pause.
    /// </summary>
    private readonly DispatcherTimer _clickTimer;
    /// <summary>
    /// Last pointer position that counted as movement, used to ignore tiny jitters that would
    /// otherwise keep the controls from ever hiding.
    /// </summary>
    private Point _lastMouse;
    private bool _controlsVisible = true;

    public PlayerOverlay(PlayerView player, Window owner)
    {
        InitializeComponent();
        _player = player;
        Owner = owner;
        FlowDirection = owner.FlowDirection;

        _hideTimer = new DispatcherTimer { Interval = HideAfter };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            // The tick re-checks CanAutoHide; if hiding is blocked, the timer stays stopped and
            // the controls remain until the next Poke restarts it.
            if (CanAutoHide) SetControlsVisible(false);
        };
        _osdTimer = new DispatcherTimer();
        _osdTimer.Tick += (_, _) =>
        {
            _osdTimer.Stop();
            Osd.Visibility = Visibility.Collapsed;
        };
        _clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SystemInformationDoubleClickMs()) };
        _clickTimer.Tick += (_, _) =>
        {
            _clickTimer.Stop();
            _player.TogglePause();
        };

        Root.MouseMove += (_, e) =>
        {
            Point p = e.GetPosition(this);
            // Example: moving from (100,100) to (101,101) has length about 1.41, below 2, so it
            // neither updates _lastMouse nor shows the controls.
            if ((p - _lastMouse).Length < 2) return;
            _lastMouse = p;
            Poke();
        };
        Root.MouseLeftButtonDown += OnRootMouseDown;
        Root.MouseRightButtonUp += (_, e) =>
        {
            // Only right clicks on the bare surface open the menu, so right clicks on buttons or
            // sliders are left alone.
            if (e.OriginalSource != Root) return;
            e.Handled = true;
            _player.ShowSettingsMenu();
        };
        Root.MouseWheel += (_, e) =>
        {
            if (Dialogs.IsOpen) return;
            _player.ChangeVolume(e.Delta > 0 ? 5 : -5);
            e.Handled = true;
        };

        PreviewKeyDown += (_, e) =>
        {
            if (Dialogs.IsOpen) return;
            if (_player.OnKey(e))
            {
                e.Handled = true;
                return;
            }
            // WPF reports Alt+Left as Key.System with the real key in SystemKey, so the plain Key
            // check alone would miss it.
            bool altLeft = e.Key == Key.System && e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt;
            if (e.Key is Key.Escape or Key.Back or Key.BrowserBack || altLeft)
            {
                _player.GoBack();
                e.Handled = true;
            }
        };
        PreviewMouseDown += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.XButton1 || Dialogs.IsOpen) return;
            _player.GoBack();
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _player.OnFilesDropped(paths);
        };

        // Registered with handledEventsToo so scrub start and stop still arrive even if the slider
        // marks the thumb drag events handled.
        SeekBar.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _player.OnScrubStart()), true);
        SeekBar.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => _player.OnScrubStop(SeekBar.Value)), true);
        // A click on the track without dragging seeks straight to the slider value; during a drag
        // the seek is left to OnScrubStop.
        SeekBar.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (!_player.IsScrubbing) _player.SeekToFraction(SeekBar.Value);
        };
        SeekBar.ValueChanged += (_, e) =>
        {
            if (_player.IsScrubbing) _player.OnScrubMove(e.NewValue);
        };
        VolumeBar.ValueChanged += (_, e) =>
        {
            // Only changes made while the mouse is on or captured by the slider are sent to the
            // player, so programmatic updates of the bar do not feed back as volume changes.
            if (VolumeBar.IsMouseCaptureWithin || VolumeBar.IsMouseOver) _player.SetVolume((int)e.NewValue);
        };

        BackButton.Click += (_, _) => _player.GoBack();
        CloseButton.Click += (_, _) => _player.Close();
        PipButton.Click += (_, _) => _player.TogglePip();
        TopmostButton.Click += (_, _) => _player.ToggleAlwaysOnTop();
        PreviousButton.Click += (_, _) => _player.Previous();
        RewindButton.Click += (_, _) => _player.SeekBy(-1, repeat: false);
        PlayButton.Click += (_, _) => _player.TogglePause();
        ForwardButton.Click += (_, _) => _player.SeekBy(1, repeat: false);
        NextButton.Click += (_, _) => _player.Next();
        JumpButton.Click += (_, _) => _player.ShowJumpGrid();
        SubtitleButton.Click += (_, _) => _player.ShowSubtitleMenu();
        AudioButton.Click += (_, _) => _player.ShowAudioMenu();
        SettingsButton.Click += (_, _) => _player.ShowSettingsMenu();
        MuteButton.Click += (_, _) => _player.ToggleMute();
        FullscreenButton.Click += (_, _) => _player.ToggleFullscreen();

        // Walks the logical tree once at construction, so Space on any focused button toggles
        // pause instead of clicking that button.
        foreach (var button in FindButtons(Root))
        {
            button.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Space && !Dialogs.IsOpen)
                {
                    _player.TogglePause();
                    e.Handled = true;
                }
            };
        }
    }

    public bool ControlsVisible => _controlsVisible;

    public double ControlsHeight => Controls.ActualHeight;

    public event Action? ControlsVisibilityChanged;

    /// <summary>
    /// Controls stay up while a dialog is open, while scrubbing, while paused by the user, or while
    /// the pointer is over either bar.
    /// </summary>
    private bool CanAutoHide => !Dialogs.IsOpen && !_player.IsScrubbing && !_player.IsPausedForUser
        && !Controls.IsMouseOver && !TopBar.IsMouseOver;

    public void Poke()
    {
        SetControlsVisible(true);
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    public void SetControlsVisible(bool visible)
    {
        // With a dialog open a hide request is refused completely, leaving the cursor unchanged as
        // well.
        if (!visible && Dialogs.IsOpen) return;
        // Cursor is set before the early return so it is reapplied even when the visibility state
        // has not changed.
        Cursor = visible ? null : Cursors.None;
        if (visible == _controlsVisible) return;
        _controlsVisible = visible;
        Controls.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        TopBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Focus moves to Root so key presses keep reaching the window once the focused control is
        // collapsed.
        if (!visible && Controls.IsKeyboardFocusWithin) Root.Focus();
        ControlsVisibilityChanged?.Invoke();
    }

    public void ShowOsd(string text, TimeSpan duration)
    {
        OsdText.Text = text;
        Osd.Visibility = Visibility.Visible;
        _osdTimer.Stop();
        // A zero or negative duration leaves the message up until HideOsd or the next ShowOsd
        // call.
        if (duration > TimeSpan.Zero)
        {
            _osdTimer.Interval = duration;
            _osdTimer.Start();
        }
    }

    public void HideOsd()
    {
        _osdTimer.Stop();
        Osd.Visibility = Visibility.Collapsed;
    }

    public void Track(Rect devicePixels)
    {
        // TransformFromDevice converts physical pixels to device-independent units; at 150%
        // scaling a 1920-pixel width becomes 1280. Without a presentation source the identity
        // matrix keeps pixels as they are.
        var source = PresentationSource.FromVisual(Owner)?.CompositionTarget;
        var transform = source?.TransformFromDevice ?? Matrix.Identity;
        Point topLeft = transform.Transform(devicePixels.TopLeft);
        Point bottomRight = transform.Transform(devicePixels.BottomRight);

        Left = topLeft.X;
        Top = topLeft.Y;
        Width = Math.Max(1, bottomRight.X - topLeft.X);
        Height = Math.Max(1, bottomRight.Y - topLeft.Y);

        // Example: at width 700 the layout is compact, Jump and Audio stay visible since 700 is
        // not below 620, Rewind and Forward stay, and the volume bar is collapsed because 700 is
        // below 760.
        bool compact = Width < 900;
        ControlsInner.Margin = compact ? new Thickness(16, 32, 16, 12) : new Thickness(48, 56, 48, 24);
        JumpButton.Visibility = AudioButton.Visibility = compact && Width < 620 ? Visibility.Collapsed : Visibility.Visible;
        RewindButton.Visibility = ForwardButton.Visibility = Width < 520 ? Visibility.Collapsed : Visibility.Visible;
        VolumeBar.Visibility = Width < 760 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource != Root || Dialogs.IsOpen) return;
        Activate();
        // The second click cancels the pending single click so a double click does not also toggle
        // pause.
        if (e.ClickCount == 2)
        {
            _clickTimer.Stop();
            _player.ToggleFullscreen();
        }
        else if (_player.IsPip)
        {
            // DragMove throws InvalidOperationException when the left button is no longer pressed;
            // that case is ignored.
            try { Owner!.DragMove(); }
            catch (InvalidOperationException) { }
        }
        else
        {
            _clickTimer.Stop();
            _clickTimer.Start();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Recurses depth-first through logical children, yielding buttons at any depth, including ones
    /// inside other buttons.
    /// </summary>
    private static IEnumerable<Button> FindButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is Button button) yield return button;
            foreach (var nested in FindButtons(child)) yield return nested;
        }
    }

    private static int SystemInformationDoubleClickMs()
    {
        // GetDoubleClickTime returns the system double-click interval in milliseconds.
        return (int)GetDoubleClickTime();
    }

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
}
