/*
 * Builds, entirely in code, a WPF page for creating or editing one connection source, showing only
 * the fields that its type (SMB, SFTP, FTP or WebDAV) uses and pre-filling them when an existing
 * source is given. Test and Save both read the inputs through Form(), which refuses a blank host.
 * Test drafts an unsaved Source, lists its root on a background task and reports the entry count.
 * On failure it may ask the user to trust what the server presented and then rerun the test. Trust
 * decisions collected in _trusted are passed to both drafting and saving, so a key accepted while
 * testing is saved with the source.
 */
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.UseCases;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OSViewer.App.Views;

public sealed class EditSourceView : UserControl, IPage
{
    private readonly SourceType _type;
    private readonly Source? _original;
    private readonly TextBox _name;
    private readonly TextBox _host;
    private readonly TextBox _port;
    private readonly TextBox _path;
    private readonly TextBox _username;
    private readonly PasswordBox _password;
    private readonly TextBox _domain;
    private readonly CheckBox _https;
    private readonly Button _encodingButton;
    private readonly TextBlock _status;
    private readonly Button _test;
    private readonly Button _save;
    /// <summary>
    /// Keyed by the exception's TrustedExtra name, so accepting again under the same name replaces
    /// the earlier entry.
    /// </summary>
    private readonly Dictionary<string, TrustedKey> _trusted = new();
    /// <summary>
    /// Null means automatic; the button that changes it is added only for FTP, but the value is
    /// passed to SourceForm for every type.
    /// </summary>
    private string? _encoding;
    /// <summary>
    /// Non-null while a test runs; the Test button ignores clicks until it is cleared, and closing
    /// or saving cancels it.
    /// </summary>
    private CancellationTokenSource? _testing;
    /// <summary>
    /// Blocks a second save from a repeated click; it is reset only on failure, because success
    /// leaves the page.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Holds the exception last used for a trust prompt, so the same error instance never prompts
    /// twice.
    /// </summary>
    private Exception? _prompted;

    private static AppServices Services => App.Services;

    public EditSourceView(SourceType type, Source? original = null)
    {
        Focusable = false;          // keyboard focus reaches into form fields
        // When editing, the stored source's type wins over the argument, so the form always
        // matches the record being edited.
        _type = original?.Type ?? type;
        _original = original;
        _encoding = original?.Extra("encoding");
        StackPanel form = new() { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch };

        _name = Input(Loc.Get("field_name_hint"));
        form.Children.Add(Label("field_name"));
        form.Children.Add(_name);

        _host = Input(Loc.Get(_type == SourceType.WebDav ? "field_host_hint_webdav" : "field_host_hint"));
        // A throwaway Source of this type supplies the default port shown as the hint.
        _port = Input(Loc.Format("field_port_hint", new Source { Type = _type }.EffectivePort));
        _port.MaxLength = 5;
        // Typed characters other than ASCII digits are swallowed; MaxLength caps the entry at five
        // digits.
        _port.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        // Pasting bypasses PreviewTextInput, so it is checked here: non-text data or text with
        // anything but digits after trimming is refused, e.g. " 8080 " passes and Form trims it
        // later.
        DataObject.AddPastingHandler(_port, (_, e) =>
        {
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text
                || !text.Trim().All(char.IsAsciiDigit))
                e.CancelCommand();
        });
        Grid endpoint = new();
        endpoint.ColumnDefinitions.Add(new ColumnDefinition());
        endpoint.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        StackPanel hostColumn = new();
        hostColumn.Children.Add(Label("field_host"));
        hostColumn.Children.Add(_host);
        StackPanel portColumn = new() { Margin = new Thickness(12, 0, 0, 0) };
        portColumn.Children.Add(Label("field_port"));
        portColumn.Children.Add(_port);
        Grid.SetColumn(portColumn, 1);
        endpoint.Children.Add(hostColumn);
        endpoint.Children.Add(portColumn);
        form.Children.Add(endpoint);

        _path = Input(Loc.Get(_type == SourceType.Smb ? "field_share_hint" : "field_path_hint"));
        form.Children.Add(Label(_type == SourceType.Smb ? "field_share" : "field_path"));
        form.Children.Add(_path);

        _username = Input(_type is SourceType.Smb or SourceType.Ftp ? Loc.Get("field_username_hint_guest") : "");
        form.Children.Add(Label("field_username"));
        form.Children.Add(_username);

        _password = new PasswordBox { Style = (Style)FindResource("Field.Password") };
        form.Children.Add(Label("field_password"));
        // The overlay hint is used only when editing a source that already has a stored password.
        form.Children.Add(original?.Password.Length > 0 ? WithHint(_password, Loc.Get("field_password_keep_hint")) : _password);

        // Created for every type because Form always reads it, but shown only for SMB.
        _domain = Input("");
        if (_type == SourceType.Smb)
        {
            form.Children.Add(Label("field_domain"));
            form.Children.Add(_domain);
        }

        _https = new CheckBox
        {
            Style = (Style)FindResource("Switch"),
            Content = Loc.Get("field_https"),
            Margin = new Thickness(0, 18, 0, 0),
        };
        if (_type == SourceType.WebDav) form.Children.Add(_https);

        _encodingButton = new Button
        {
            Style = (Style)FindResource("Button.Pill"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 18, 0, 0),
        };
        _encodingButton.Click += async (_, _) => await ChooseEncoding();
        if (_type == SourceType.Ftp) form.Children.Add(_encodingButton);

        _status = new TextBlock
        {
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 0),
            MinHeight = 22,
            Foreground = (Brush)FindResource("Brush.TextSecondary"),
        };
        form.Children.Add(_status);

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0),
        };
        _test = new Button
        {
            Style = (Style)FindResource("Button.Pill"),
            Content = Loc.Get("action_test"),
        };
        _save = new Button
        {
            Style = (Style)FindResource("Button.PillAccent"),
            Content = Loc.Get("action_save"),
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Form returns null after showing the host error, so neither action runs without a host;
        // the test task is not awaited.
        _test.Click += (_, _) => { if (_testing == null && Form() is { } test) _ = Test(test); };
        _save.Click += (_, _) => { if (Form() is { } save) Save(save); };
        actions.Children.Add(_test);
        actions.Children.Add(_save);
        form.Children.Add(actions);

        // Down or Enter moves to the next control and Up to the previous one, only when no
        // modifier is held; the handlers are attached even to fields that this type never shows.
        Control[] fields = [_name, _host, _port, _path, _username, _password, _domain];
        foreach (Control field in fields)
            field.PreviewKeyDown += (_, e) =>
            {
                FocusNavigationDirection? direction = e.Key switch
                {
                    Key.Down or Key.Enter => FocusNavigationDirection.Next,
                    Key.Up => FocusNavigationDirection.Previous,
                    _ => null,
                };
                if (direction is { } d && Keyboard.Modifiers == ModifierKeys.None)
                {
                    field.MoveFocus(new TraversalRequest(d));
                    e.Handled = true;
                }
            };

        Grid root = new() { Margin = (Thickness)FindResource("ScreenPadding") };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 8) };
        Button back = new()
        {
            Style = (Style)FindResource("Button.Icon"),
            Content = FindResource("Icon.arrow_back"),
            Margin = new Thickness(-8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        back.Click += (_, _) => Opener.Window.Back();
        DockPanel.SetDock(back, Dock.Left);
        header.Children.Add(back);
        header.Children.Add(new TextBlock
        {
            Text = original != null ? Loc.Get("edit_title_edit") : Loc.Format("edit_title_new", TypeName(_type)),
            Style = (Style)FindResource("Text.TitleStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        root.Children.Add(header);
        ScrollViewer scroll = new()
        {
            Content = form,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Padding = new Thickness(0, 0, 0, 24),
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;
        // Filled only after every control exists; RenderEncoding then sets the button's first
        // caption.
        if (original is not null) Fill(original);
        RenderEncoding();
    }

    // Entering focuses the host field.
    public void OnShown() => Dispatcher.BeginInvoke(new Func<bool>(() => _host.Focus()), DispatcherPriority.Background);

    /// <summary>
    /// Cancelling makes a running test drop its result instead of writing to the status line.
    /// </summary>
    public void OnClosed() => _testing?.Cancel();

    private void Fill(Source source)
    {
        _name.Text = source.Name;
        _host.Text = source.Host;
        // A port of zero or less leaves the box empty so its default-port hint shows.
        if (source.Port > 0) _port.Text = source.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _path.Text = source.Path;
        _username.Text = source.Username;
        _domain.Text = source.Extra("domain") ?? "";
        _https.IsChecked = source.Secure;
    }

    /// <summary>
    /// Returns null and focuses the host box when the trimmed host is empty. NumberStyles.None
    /// rejects signs and spaces, so "2121" gives 2121 while "" or a failed parse gives 0.
    /// </summary>
    private SourceForm? Form()
    {
        string host = _host.Text.Trim();
        if (host.Length == 0)
        {
            ShowStatus(Loc.Get("error_host_required"), true);
            _host.Focus();
            return null;
        }
        return new SourceForm(_type, host, _name.Text,
            int.TryParse(_port.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int port) ? port : 0,
            _path.Text, _username.Text, _password.Password, _domain.Text,
            _https.IsChecked == true, _encoding);
    }

    /// <summary>
    /// Draft failures are reported before any token exists, so they never disturb a test already
    /// running.
    /// </summary>
    private async Task Test(SourceForm form)
    {
        Source tested;
        try
        {
            tested = Services.SourceUseCases.Draft(form, _original?.Id, _trusted.Values);
        }
        catch (Exception error)
        {
            Services.Log($"connection test draft: {error}");
            ShowStatus(Describe.Error(error), true);
            return;
        }
        // Any earlier test is cancelled, including one left over when AskTrust reruns the test.
        _testing?.Cancel();
        CancellationTokenSource cts = new();
        _testing = cts;
        ShowStatus(Loc.Get("test_running"), false);
        try
        {
            int found = await Task.Run(async () =>
            {
                IFileSystem fs = Services.FileSystems.CreateTransient(tested);
                // The transient file system is disposed whether listing succeeds or throws, if it
                // is disposable.
                try { return (await fs.ListAsync(fs.Root, cts.Token)).Count; }
                finally { (fs as IDisposable)?.Dispose(); }
            }, cts.Token);
            // A cancellation that arrives after listing has finished still discards the result.
            if (cts.IsCancellationRequested) return;
            ShowStatus(Loc.Format("test_ok", found), false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { /* superseded or leaving */ }
        catch (Exception error)
        {
            if (cts.IsCancellationRequested) return;
            Services.Log($"connection test {tested.Type}: {error}");
            ShowStatus(Describe.Error(error), true);
            // Cleared before the trust dialog is awaited, so the Test button works again while the
            // dialog is open.
            _testing = null;
            await AskTrust(error, tested);
        }
        finally
        {
            // Cleared only if no newer test has replaced this one in the meantime.
            if (_testing == cts) _testing = null;
        }
    }

    private async Task AskTrust(Exception error, Source tested)
    {
        // Only errors that carry a TrustedExtra name and yield a TrustPrompt lead to a dialog.
        SourceException typed = SourceException.From(error);
        string? key = typed.TrustedExtra;
        if (key is null || TrustPrompt.Of(tested, typed) is not { } prompt) return;
        if (ReferenceEquals(_prompted, error)) return;
        _prompted = error;
        (string title, string message) = Describe.Trust(prompt);
        // Declining leaves _trusted unchanged and starts no retest.
        if (!await Opener.Window.DialogHost.ConfirmAsync(title, message, Loc.Get("cert_trust"))) return;
        _trusted[key] = new TrustedKey(tested, key, prompt.Presented);
        // The retest rereads the form, so it uses any edits made while the dialog was open.
        if (Form() is { } form) await Test(form);
    }

    /// <summary>
    /// The use case both validates and stores; any exception it throws keeps the page open with the
    /// message shown.
    /// </summary>
    private void Save(SourceForm form)
    {
        if (_saving) return;
        _saving = true;
        try
        {
            Services.SourceUseCases.Save(form, _original?.Id, _trusted.Values);
            // Cancelled before popping so a running test does not report into a page that is gone.
            _testing?.Cancel();
            Opener.Window.Pop();
        }
        catch (Exception error)
        {
            Services.Log($"save source: {error}");
            ShowStatus(Describe.Error(error), true);
            _saving = false;
        }
    }

    private async Task ChooseEncoding()
    {
        // A leading null entry stands for automatic detection and is shown under its localized
        // name.
        List<string?> values = [null];
        values.AddRange(AppSettings.FtpFileNameEncodings);
        List<string> names = values.Select(v => v ?? Loc.Get("encoding_auto")).ToList();
        // If the current value is not in the list, IndexOf gives -1 and Math.Max falls back to 0,
        // preselecting automatic.
        int? pick = await Opener.Window.DialogHost.ChooseAsync(Loc.Get("field_encoding"), names, Math.Max(0, values.IndexOf(_encoding)));
        // A dismissed dialog gives null and keeps the current encoding.
        if (pick is not { } choice) return;
        _encoding = values[choice];
        RenderEncoding();
    }

    private void RenderEncoding() => _encodingButton.Content = Loc.Get("field_encoding") + ": " + (_encoding ?? Loc.Get("encoding_auto"));

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        // The colour comes from application resources: the error brush for failures, the secondary
        // text brush otherwise.
        _status.Foreground = (Brush)FindResource(error ? "Brush.Error" : "Brush.TextSecondary");
    }

    private static string TypeName(SourceType type) => type switch
    {
        SourceType.Smb => Loc.Get("type_smb"),
        SourceType.Sftp => Loc.Get("type_sftp"),
        SourceType.Ftp => Loc.Get("type_ftp"),
        SourceType.WebDav => Loc.Get("type_webdav"),
        _ => type.ToString(),
    };

    private TextBlock Label(string key) => new()
    {
        Text = Loc.Get(key),
        Style = (Style)FindResource("Field.Label"),
    };

    /// <summary>
    /// The hint is only stored in Tag; this method sets no placeholder itself.
    /// </summary>
    private TextBox Input(string hint) => new() { Style = (Style)FindResource("Field.Input"), Tag = hint };

    // WPF's PasswordBox has no PlaceholderText.
    private static Grid WithHint(PasswordBox box, string hint)
    {
        // Not hit-testable, so clicks reach the box beneath. It starts visible because the box
        // starts empty, and it collapses whenever a password is present.
        TextBlock overlay = new()
        {
            Text = hint,
            FontSize = 17,
            Foreground = (Brush)Application.Current.FindResource("Brush.TextDisabled"),
            Margin = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        box.PasswordChanged += (_, _) => overlay.Visibility = box.Password.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        Grid slot = new();
        slot.Children.Add(box);
        slot.Children.Add(overlay);
        return slot;
    }
}
