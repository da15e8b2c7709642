/*
 * Shows one text file as a header with a back button, the file name and an encoding pill, then a
 * status line, then a read-only text box. The first OnShown starts LoadAsync, which fetches the
 * raw bytes into _raw once and hands them to ShowTextAsync. ChooseEncoding stores a new _encoding
 * and calls ShowTextAsync again on the same _raw. _decodes numbers each decode so that only the
 * newest one reaches the screen. _life is cancelled by OnClosed, and every await is followed by a
 * check on it, so a closed page is never written to.
 */
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.App.Views;

/// <summary>
/// A text file, read once and at most <see cref="ReadTextUseCase.MaxBytes"/> of it; the page says
/// when the end was cut off. Choosing another encoding decodes the bytes already read again,
/// without going back to the source.
/// </summary>
public sealed class TextView : UserControl, IPage
{
    private static AppServices Services => App.Services;

    private readonly Source _source;
    private readonly FileEntry _file;
    private readonly TextBox _text;
    private readonly TextBlock _status;
    private readonly Button _encodingButton;
    /// <summary>
    /// Cancelled by OnClosed; the byte read takes its token, and each step after an await checks
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private ReadTextUseCase.Raw? _raw;
    // Null follows the encoding setting, as ReadTextUseCase does.
    private string? _encoding;
    /// <summary>
    /// Counts decodes started; ShowTextAsync keeps its own number and drops its result if a newer
    /// decode has begun.
    /// </summary>
    private int _decodes;
    private bool _started;

    public TextView(Source source, FileEntry directory, FileEntry file)
    {
        _source = source;
        _file = file;
        Focusable = false;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var back = new Button
        {
            Style = (Style)FindResource("Button.Icon"),
            Content = FindResource("Icon.arrow_back"),
            Margin = new Thickness(-8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        back.Click += (_, _) => Opener.Window.Back();
        DockPanel.SetDock(back, Dock.Left);
        header.Children.Add(back);
        // Docked right before the title is added; the title, as the last child, fills the space
        // left between back and this pill.
        _encodingButton = new Button { Style = (Style)FindResource("Button.Pill"), VerticalAlignment = VerticalAlignment.Center };
        _encodingButton.Click += async (_, _) => await ChooseEncoding();
        DockPanel.SetDock(_encodingButton, Dock.Right);
        header.Children.Add(_encodingButton);
        header.Children.Add(new TextBlock
        {
            Text = file.Name,
            Style = (Style)FindResource("Text.TitleStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });

        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = (Brush)FindResource("Brush.TextSecondary"),
        };
        // The font size is the body size times the TextScale setting, read once when the page is
        // built.
        _text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = (double)FindResource("Text.Body") * Services.Settings.Settings.TextScale,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = (Brush)FindResource("Brush.TextPrimary"),
        };

        // Header and status rows size to their content, and the text box row takes the rest; the
        // header stays in row 0 by default.
        var root = new Grid { Margin = (Thickness)FindResource("ScreenPadding") };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(_status, 1);
        Grid.SetRow(_text, 2);
        root.Children.Add(header);
        root.Children.Add(_status);
        root.Children.Add(_text);
        Content = root;
        // Labels the pill from the setting before any encoding is picked.
        RenderEncoding();
    }

    public void OnShown()
    {
        // Focus is queued at Loaded priority rather than set at once, and it runs on every
        // showing, unlike the read below.
        Dispatcher.BeginInvoke(() => _text.Focus(), System.Windows.Threading.DispatcherPriority.Loaded);
        // Kept between visits: the file is read on the first showing only.
        if (_started) return;
        _started = true;
        _ = LoadAsync();
    }

    public void OnClosed() => _life.Cancel();

    private async Task LoadAsync()
    {
        ShowStatus(Loc.Get("pcv_loading"));
        try
        {
            // The bytes are kept in _raw so that another encoding can decode them again without a
            // second read.
            _raw = await Services.ReadText.ReadBytesAsync(_source, _file, ct: _life.Token);
            await ShowTextAsync();
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested) { }
        catch (Exception e)
        {
            // A failure that arrives after the page closed is neither logged nor shown.
            if (_life.IsCancellationRequested) return;
            Services.Log($"text {_source.Type} {_file.Path}: {e.Message}");
            ShowStatus(Describe.Error(e));
        }
    }

    private async Task ShowTextAsync()
    {
        if (_raw is not { } raw) return;
        // Copied before the await, so a pick made during this decode does not change its input;
        // picking A then B starts decodes 1 and 2, and decode 1 finishing second-to-last sees
        // _decodes == 2 and is dropped.
        var encoding = _encoding;
        // Only the latest decode is shown, should the user pick twice quickly.
        var decode = ++_decodes;
        // Detection scans the whole buffer, so it runs off the UI thread.
        var text = await Task.Run(() => Services.ReadText.Decode(raw, encoding));
        if (decode != _decodes || _life.IsCancellationRequested) return;
        _text.Text = text;
        // An empty status hides the line, so a full read shows no notice.
        ShowStatus(raw.Truncated ? Loc.Format("pcv_text_truncated", Format.Size(ReadTextUseCase.MaxBytes)) : "");
    }

    private async Task ChooseEncoding()
    {
        var values = AppSettings.SelectableEncodings;
        // With no pick yet on this page, the subtitle encoding setting counts as current, as
        // RenderEncoding also shows.
        var current = _encoding ?? Services.Settings.Settings.SubtitleEncoding;
        var pick = await Opener.Window.DialogHost.ChooseAsync(Loc.Get("pcv_encoding"),
            values.Select(EncodingLabel).ToList(), values.ToList().IndexOf(current));
        // A dismissed dialog leaves the encoding and the text as they were.
        if (pick is not { } index) return;
        _encoding = values[index];
        RenderEncoding();
        await ShowTextAsync();
    }

    private void RenderEncoding() => _encodingButton.Content =
        Loc.Get("pcv_encoding") + ": " + EncodingLabel(_encoding ?? Services.Settings.Settings.SubtitleEncoding);

    /// <summary>
    /// The auto value gets a localized label; any other encoding shows under its own name.
    /// </summary>
    private static string EncodingLabel(string value) =>
        value == AppSettings.EncodingAuto ? Loc.Get("encoding_auto") : value;

    private void ShowStatus(string text)
    {
        _status.Text = text;
        // Collapsed when empty, so the auto-sized status row takes no space.
        _status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
