/*
 * Provides three WPF overlay controls: a modal dialog host, a bottom toast, and a vector icon.
 * DialogHost shows one dialog at a time. Each public Show/Choose/Confirm/Alert/Prompt method
 * builds its body, hands it to Open together with a cancel callback, and returns a task that one
 * of the buttons, Enter, Escape or a backdrop click completes through Close. ToastHost fades a
 * message in and uses a restartable timer to fade it out. Icon forwards its Data and Fill
 * dependency properties to an inner 24×24 Path that a Viewbox scales.
 */
using OSViewer.App.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace OSViewer.App.Controls;

/// <summary>
/// 模态对话框：缩放弹出。用 <c>await host.ShowAsync(...)</c> 显示任意交互，ESC = 取消/关闭。
/// Dialog that scales up when shown. <c>await host.ShowAsync(...)</c> shows any interactive body, ESC cancels/closes.
/// </summary>
public sealed class DialogHost : Grid
{
    private readonly Border _scrim;
    private readonly Border _card;
    private readonly StackPanel _content;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Set only while a dialog is open: it closes the dialog and completes the pending task with
    /// that dialog's cancel result; null when nothing is shown.
    /// </summary>
    private Action? _cancel;
    /// <summary>
    /// Element that had keyboard focus before Open, given focus back by Close if it is still
    /// visible.
    /// </summary>
    private IInputElement? _focusBefore;

    public DialogHost()
    {
        Visibility = Visibility.Collapsed;
        _scrim = new Border { Background = (Brush)Application.Current.FindResource("Brush.Scrim") };
        // Clicking the dimmed backdrop counts as cancel.
        _scrim.MouseLeftButtonDown += (_, _) => _cancel?.Invoke();

        _content = new StackPanel();
        _scroll = new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        _card = new Border
        {
            Background = (Brush)Application.Current.FindResource("Brush.Surface"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(28, 24, 28, 20),
            MinWidth = 380,
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _scroll,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
            // Focusable, so a dialog with nothing of its own to focus still takes focus from the
            // page behind it, and Escape reaches this host.
            Focusable = true,
        };

        Children.Add(_scrim);
        Children.Add(_card);

        // ESC 关闭/取消（PreviewKeyDown 让文本框里按 ESC 也生效）
        PreviewKeyDown += (_, e) =>
        {
            // Handled stops Escape from also reaching the page behind the dialog.
            if (e.Key == Key.Escape) { _cancel?.Invoke(); e.Handled = true; }
        };

        // 内容过高时卡片限高并滚动（模态效果：背景始终可见，对话框独立滚动）。
        SizeChanged += (_, _) => _card.MaxHeight = System.Math.Max(200, ActualHeight - 80);
    }

    public bool IsOpen => Visibility == Visibility.Visible;
    public void Dismiss() => _cancel?.Invoke();

    /// <summary>列表按钮中选一项，返回其下标；取消返回空。</summary>
    public Task<int?> ChooseAsync(string title, IReadOnlyList<string> items, int selected = -1, string? message = null)
    {
        var tcs = new TaskCompletionSource<int?>();
        var panel = new StackPanel();
        Button? first = null;
        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            var b = new Button { Content = items[i], Style = (Style)FindResource("Button.Tile") };
            if (i == selected) b.Tag = "selected";
            b.Click += (_, _) => Close(() => tcs.TrySetResult(index));
            panel.Children.Add(b);
            // Picks the button to focus: the one at selected, or the first one when selected is
            // negative. If selected is at or beyond items.Count, first stays null and Open focuses
            // the card instead.
            if (i == selected || first is null && selected < 0) first = b;
        }
        // Cancel (Escape, backdrop, or another dialog replacing this one) resolves to null, not to
        // an index.
        Open(title, message, panel, () => tcs.TrySetResult(null), first);
        return tcs.Task;
    }

    /// <summary>确认对话框，返回是否点击确定。</summary>
    public Task<bool> ConfirmAsync(string title, string message, string? ok = null, string? cancel = null)
    {
        var tcs = new TaskCompletionSource<bool>();
        var okB = new Button { Content = ok ?? Loc.Get("action_ok"), Style = (Style)FindResource("Button.PillAccent"),
            Margin = new Thickness(8, 0, 0, 0) };
        var cancelB = new Button { Content = cancel ?? Loc.Get("action_cancel"), Style = (Style)FindResource("Button.Pill") };
        okB.Click += (_, _) => Close(() => tcs.TrySetResult(true));
        cancelB.Click += (_, _) => Close(() => tcs.TrySetResult(false));
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0) };
        row.Children.Add(cancelB);
        row.Children.Add(okB);
        // Cancel is focused first, so Enter or Space on a freshly opened confirm does not accept
        // it; Escape and backdrop also give false.
        Open(title, message, row, () => tcs.TrySetResult(false), cancelB);
        return tcs.Task;
    }

    /// <summary>提示对话框（确定），不返回内容。</summary>
    public Task AlertAsync(string title, string message)
    {
        var tcs = new TaskCompletionSource();
        var okB = new Button { Content = Loc.Get("action_ok"), Style = (Style)FindResource("Button.PillAccent"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        okB.Click += (_, _) => Close(() => tcs.TrySetResult());
        // Dismissing by Escape or backdrop completes the task just like clicking OK.
        Open(title, message, okB, () => tcs.TrySetResult(), okB);
        return tcs.Task;
    }

    /// <summary>文本输入对话框，取消返回 null。</summary>
    public Task<string?> PromptAsync(string title, string initial, string hint = "", bool password = false)
    {
        var tcs = new TaskCompletionSource<string?>();
        Control input;
        Func<string> read;
        if (password)
        {
            var box = new PasswordBox { Style = (Style)FindResource("Field.Password"), Password = initial };
            input = box;
            read = () => box.Password;
        }
        else
        {
            // Tag carries the hint string for the Field.Input style to use; SelectAll on Loaded
            // lets typing replace the initial text.
            var box = new TextBox { Style = (Style)FindResource("Field.Input"), Text = initial, Tag = hint };
            box.Loaded += (_, _) => box.SelectAll();
            input = box;
            read = () => box.Text;
        }

        var okB = new Button { Content = Loc.Get("action_ok"), Style = (Style)FindResource("Button.PillAccent"),
            Margin = new Thickness(8, 0, 0, 0) };
        var cancelB = new Button { Content = Loc.Get("action_cancel"), Style = (Style)FindResource("Button.Pill") };
        // read is evaluated at click time, so the result is whatever the box holds then.
        okB.Click += (_, _) => Close(() => tcs.TrySetResult(read()));
        cancelB.Click += (_, _) => Close(() => tcs.TrySetResult(null));
        input.KeyDown += (_, e) =>
        {
            // Enter in either box submits the current value just like OK.
            if (e.Key == Key.Enter)
            {
                Close(() => tcs.TrySetResult(read()));
                e.Handled = true;
            }
        };
        var body = new StackPanel();
        body.Children.Add(input);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0) };
        row.Children.Add(cancelB);
        row.Children.Add(okB);
        body.Children.Add(row);

        // The input box is passed as the focus target so the user can type right away.
        Open(title, null, body, () => tcs.TrySetResult(null), input);
        return tcs.Task;
    }

    /// <summary>通用（二次）对话框：显示任意交互内容（如带跳转链接的列表），ESC 或点背景关闭。</summary>
    public Task ShowAsync(string title, UIElement body, IInputElement? focus = null)
    {
        var tcs = new TaskCompletionSource();
        // Only Escape, the backdrop or Dismiss completes this task; closing from inside the body
        // needs Dismiss.
        Open(title, null, body, () => tcs.TrySetResult(), focus);
        return tcs.Task;
    }

    /// <summary>
    /// Shared by all dialog kinds: builds title, optional message and body into the card, arms
    /// _cancel, shows the host with a short scale-in, then moves focus.
    /// </summary>
    private void Open(string title, string? message, UIElement body, Action cancel, IInputElement? focus)
    {
        // A still-open dialog is cancelled first, so its awaiting caller gets its cancel result
        // instead of waiting forever.
        _cancel?.Invoke();                       // 关闭上一个
        _content.Children.Clear();

        _content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Brush.TextPrimary"),
            Margin = new Thickness(0, 0, 0, 16),
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrEmpty(message))
        {
            _content.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 16,
                LineHeight = 24,
                Foreground = (Brush)FindResource("Brush.TextPrimary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
        _content.Children.Add(body);

        // Wrapping cancel in Close ensures every dismissal path also hides the host and restores
        // focus.
        _cancel = () => Close(cancel);
        // Captured before the host becomes visible, while focus is still on the page behind it.
        _focusBefore = Keyboard.FocusedElement;
        Visibility = Visibility.Visible;
        // Content is replaced in place, so a previous dialog's scroll offset would otherwise carry
        // over.
        _scroll.ScrollToTop();

        var scale = (ScaleTransform)_card.RenderTransform;
        // Card grows from 96% to full size over 120 ms; the same animation drives both axes so it
        // scales evenly.
        var anim = new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(120)) { EasingFunction = new QuadraticEase() };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);

        // Deferred to Input priority so the newly visible elements can take focus; with no target
        // the focusable card receives it.
        Dispatcher.BeginInvoke(new System.Func<bool?>(() => (focus ?? _card).Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Close(Action result)
    {
        // Cleared before result runs, so a dialog opened from the caller's continuation is not
        // cancelled by a stale callback.
        _cancel = null;
        Visibility = Visibility.Collapsed;
        _content.Children.Clear();
        // Completes the caller's task only after the host is hidden and emptied.
        result();
        if (_focusBefore is UIElement el && el.IsVisible) el.Focus();
        _focusBefore = null;
    }
}

/// <summary>底部浮动提示条（深色 pill，自动淡入淡出）。</summary>
public sealed class ToastHost : Border
{
    private readonly TextBlock _text;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public ToastHost()
    {
        // Ignores the mouse so clicks pass through to the content underneath.
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(40, 0, 40, 64);
        Padding = new Thickness(20, 12, 20, 12);
        CornerRadius = new CornerRadius(22);
        Background = new SolidColorBrush(Color.FromArgb(238, 38, 44, 56));
        Opacity = 0;
        _text = new TextBlock { FontSize = 16, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 720, TextAlignment = TextAlignment.Center };
        Child = _text;
        _timer = new System.Windows.Threading.DispatcherTimer();
        // After the display interval runs out, the timer fires once and fades the toast out over
        // 250 ms.
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(250)));
        };
    }

    /// <summary>
    /// Calling again while a toast is showing swaps the text and restarts the timer, so the new
    /// message gets its full 2.5 s (or 5 s when longer) on screen.
    /// </summary>
    public void Show(string message, bool longer = false)
    {
        _text.Text = message;
        // Starting from the current opacity, a mid-fade-out toast comes back to full opacity.
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        _timer.Stop();
        _timer.Interval = TimeSpan.FromSeconds(longer ? 5.0 : 2.5);
        _timer.Start();
    }
}

/// <summary>由 Path 数据构成的矢量图标（无图标字体依赖）。</summary>
public sealed class Icon : Viewbox
{
    /// <summary>
    /// When the property changes, the callback copies the new value straight to the inner Path.
    /// </summary>
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(Geometry), typeof(Icon), new PropertyMetadata(null,
            (d, e) => ((Icon)d)._path.Data = (Geometry?)e.NewValue));
    /// <summary>
    /// The default White here matches the Path's initial Fill, so an icon without a Fill set still
    /// draws white.
    /// </summary>
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(Icon), new PropertyMetadata(Brushes.White,
            (d, e) => ((Icon)d)._path.Fill = (Brush?)e.NewValue));

    public Geometry? Data { get => (Geometry?)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    private readonly System.Windows.Shapes.Path _path;

    public Icon()
    {
        // Geometry is laid out in a fixed 24×24 box without stretching; the Viewbox then scales
        // that whole box uniformly to the icon's size.
        _path = new System.Windows.Shapes.Path { Width = 24, Height = 24, Stretch = Stretch.None, Fill = Brushes.White };
        Child = _path;
        Stretch = Stretch.Uniform;
    }
}
