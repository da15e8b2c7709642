using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using OSViewer.App.Services;
using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

/// <summary>
/// Settings as one list, the way it is on any platform: a language row,
/// a few switches, then one row per further choice.
///
/// Everything that was just a value is a row: subtitle size and encoding
/// and colour, seek step, resume, auto-play, the cache. Only <i>Picture</i>
/// leaves the list, and only because it has four numbers to show — and
/// there it is one row with the current value.
/// </summary>
public sealed class SettingsView : UserControl, IPage
{
    /// <summary>
    /// Read through each time rather than kept in a field, because every Update stores a new record
    /// made with "with", and a kept one would go stale.
    /// </summary>
    private static AppServices Services => App.Services;
    private static AppSettings Settings => Services.Settings.Settings;
    private readonly SettingsList _list;
    private long _cacheSize = -1;   // -1 until measured, so the row stays empty rather than reading "0 B"
    private bool _first = true;

    public SettingsView()
    {
        // The page itself takes no focus; focus belongs to the rows inside it.
        Focusable = false;
        _list     = new SettingsList(Loc.Get("settings_title"));
        Content   = _list.Root;
    }

    // ── lifecycle ──────────────────────────────────────────────────────────

    public void OnShown()
    {
        Render();
        // Focus goes to the first row only on the first show; later shows leave focus where it is.
        if (_first) _list.FocusFirst();
        _first = false;
        // Added on every show and removed in OnHidden and OnClosed, so one handler is attached
        // while the page is visible. Redrawing on activation re-reads the registry, so a default
        // changed in Windows Settings shows when the user comes back.
        Opener.Window.Activated += OnWindowActivated;
        _ = MeasureCacheAsync();
    }

    /// <summary>
    /// Removing a handler that is not attached does nothing, so OnHidden followed by OnClosed is
    /// harmless.
    /// </summary>
    public void OnHidden() => Opener.Window.Activated -= OnWindowActivated;

    public void OnClosed() => Opener.Window.Activated -= OnWindowActivated;

    private void OnWindowActivated(object? sender, EventArgs e) => Render();

    private async Task MeasureCacheAsync()
    {
        // The two sizes are summed off the UI thread. An IOException leaves -1, and the row stays
        // empty rather than showing a partial total.
        try
        { _cacheSize = await Task.Run(() => Services.LocalCopies.Size() + Services.Thumbnails.Size()); }
        catch (IOException) { _cacheSize = -1; }
        Render();
    }

    /// <summary>
    /// Saves first, then redraws, so the row shows the value just stored.
    /// </summary>
    private void Update(Func<AppSettings, AppSettings> transform)
    {
        Services.Settings.Update(transform);
        Render();
    }

    // ── rendering ──────────────────────────────────────────────────────────

    private void Render()
    {
        var s = Settings;
        // The title is set on every draw because the language can change while the page is
        // showing.
        _list.TitleText.Text = Loc.Get("settings_title");

        // The enum rows use the value as the list index and cast the chosen index back. That only
        // holds while SubtitlePosition and ResumeMode are numbered 0, 1, 2… in declaration order.
        // A stored value missing from its step list gets index -1.
        _list.Render(new List<SettingRow>
        {
            // general
            new SettingHeader(Loc.Get("settings_section_general")),

            new SettingItem("language", Loc.Get("settings_language"), LanguageLabel(s.Language),
                () => _ = ChooseLanguage()),

            new SettingHeader(Loc.Get("pc_settings_section_default_app")),

            // Whether OSViewer is the current default for video, and whether
            // its shell verbs are registered. Neither is a preference the app
            // owns — both are the OS's answer — so they are read from the
            // registry on every draw rather than stored.
            //
            // Two separate rows rather than one: being on the shell menu and
            // being the default are independent, so each is reported and
            // changed on its own.
            new SettingItem("default_video", Loc.Get("pc_settings_default_video"),
                Loc.Get(SafeIsDefault() ? "pc_settings_default_is_osviewer" : "pc_settings_default_other"),
                () => _ = MakeDefault()),

            new SettingItem("explorer_menu", Loc.Get("pc_settings_explorer_menu"),
                Loc.Get(SafeIsRegistered() ? "pc_settings_registered" : "pc_settings_not_registered"),
                () => _ = ToggleExplorerMenu()),

            // playback
            new SettingHeader(Loc.Get("settings_section_subtitles")),

            new SettingItem("subtitle_size", Loc.Get("settings_subtitle_size"),
                Percent(s.SubtitleScale),
                () => SettingsDialogs.Choose("settings_subtitle_size",
                    AppSettings.SubtitleScales.Select(Percent).ToList(),
                    IndexOf(AppSettings.SubtitleScales, s.SubtitleScale),
                    i => Update(x => x with { SubtitleScale = AppSettings.SubtitleScales[i] }))),

            new SettingItem("subtitle_encoding", Loc.Get("settings_subtitle_encoding"),
                EncodingLabel(s.SubtitleEncoding),
                () => SettingsDialogs.Choose("settings_subtitle_encoding",
                    AppSettings.SelectableEncodings.Select(EncodingLabel).ToList(),
                    IndexOf(AppSettings.SelectableEncodings, s.SubtitleEncoding),
                    i => Update(x => x with { SubtitleEncoding = AppSettings.SelectableEncodings[i] }))),

            new SettingItem("subtitle_color", Loc.Get("settings_subtitle_color"),
                ColorLabel(s.SubtitleColor),
                () => SettingsDialogs.Choose("settings_subtitle_color",
                    AppSettings.SubtitleColors.Select(ColorLabel).ToList(),
                    IndexOf(AppSettings.SubtitleColors, s.SubtitleColor),
                    i => Update(x => x with { SubtitleColor = AppSettings.SubtitleColors[i] }))),

            new SettingItem("subtitle_background", Loc.Get("settings_subtitle_background"),
                SettingsText.OnOff(s.SubtitleBackground),
                () => Update(x => x with { SubtitleBackground = !x.SubtitleBackground })),

            // How heavy the text's outline is, in the same unit the renderer
            // takes.
            new SettingItem("subtitle_border", Loc.Get("pc_settings_subtitle_border"),
                BorderLabel(s.SubtitleBorder),
                () => SettingsDialogs.Choose("pc_settings_subtitle_border",
                    Borders.Select(BorderLabel).ToList(),
                    IndexOf(Borders, s.SubtitleBorder),
                    i => Update(x => x with { SubtitleBorder = Borders[i] }))),

            new SettingItem("subtitle_position", Loc.Get("pc_settings_subtitle_position"),
                PositionLabel(s.SubtitlePosition),
                () => SettingsDialogs.Choose("pc_settings_subtitle_position",
                    Enum.GetValues<SubtitlePosition>().Select(PositionLabel).ToList(),
                    (int)s.SubtitlePosition,
                    i => Update(x => x with { SubtitlePosition = (SubtitlePosition)i }))),

            // How far up from the bottom edge subtitles sit, in pixels of a
            // 720-line video.
            new SettingItem("subtitle_margin", Loc.Get("pc_settings_subtitle_margin"),
                MarginLabel(s.SubtitleMargin),
                () => SettingsDialogs.Choose("pc_settings_subtitle_margin",
                    Margins.Select(MarginLabel).ToList(),
                    IndexOf(Margins, s.SubtitleMargin),
                    i => Update(x => x with { SubtitleMargin = Margins[i] }))),

            // Whether styled subtitles keep their own styling. On, a release
            // group's typesetting survives and these settings below leave
            // their tracks alone; off, every cue reads the same as SRT's.
            new SettingItem("keep_ass", Loc.Get("pc_settings_keep_ass"),
                SettingsText.OnOff(s.KeepAssStyle),
                () => Update(x => x with { KeepAssStyle = !x.KeepAssStyle })),

            new SettingItem("subtitle_font", Loc.Get("pc_settings_subtitle_font"),
                FontLabel(s.SubtitleFont),
                () => _ = ChooseFont()),

            new SettingHeader(Loc.Get("settings_section_live")),

            new SettingItem("live", Loc.Get("settings_section_live"), LiveSummary(),
                () => Opener.Window.Navigate(new LiveSubtitleSettingsView())),

            new SettingHeader(Loc.Get("settings_section_playback")),

            new SettingItem("seek_step", Loc.Get("settings_seek_step"),
                Loc.Format("seconds", s.SeekStepSeconds),
                () => SettingsDialogs.Choose("settings_seek_step",
                    SeekSteps.Select(v => Loc.Format("seconds", v)).ToList(),
                    Array.IndexOf(SeekSteps, s.SeekStepSeconds),
                    i => Update(x => x with { SeekStepSeconds = SeekSteps[i] }))),

            new SettingItem("resume", Loc.Get("settings_resume"), ResumeLabel(s.ResumeMode),
                () => SettingsDialogs.Choose("settings_resume",
                    Enum.GetValues<ResumeMode>().Select(ResumeLabel).ToList(),
                    (int)s.ResumeMode,
                    i => Update(x => x with { ResumeMode = (ResumeMode)i }))),

            new SettingItem("autoplay", Loc.Get("settings_autoplay_next"),
                SettingsText.OnOff(s.AutoPlayNext),
                () => Update(x => x with { AutoPlayNext = !x.AutoPlayNext })),

            new SettingItem("picture", Loc.Get("settings_picture"), PictureSummary(s.Picture),
                () => ShowPicturePanel()),

            new SettingItem("hwdec", Loc.Get("pc_settings_hardware_decoding"),
                SettingsText.OnOff(s.HardwareDecoding),
                () => Update(x => x with { HardwareDecoding = !x.HardwareDecoding })),

            new SettingNote(Loc.Get("pc_settings_hardware_decoding_note")),

            new SettingHeader(Loc.Get("settings_section_files")),

            new SettingItem("show_all", Loc.Get("show_all_files"), SettingsText.OnOff(s.ShowAllFiles),
                () => Update(x => x with { ShowAllFiles = !x.ShowAllFiles })),

            // A row, not a button at the foot of the page: its value is how
            // much is there, measured when the page opens.
            new SettingItem("clear_cache", Loc.Get("settings_clear_cache"),
                _cacheSize >= 0 ? Format.Size(_cacheSize) : "",
                () => _ = ClearCache()),

            new SettingHeader(Loc.Get("settings_section_about")),

            new SettingItem("licenses", Loc.Get("settings_licenses"), "",
                () => _ = ShowLicenses()),

            new SettingItem("version", Loc.Get("settings_version"), Version()),
        });
    }

    // Roll-up of the mode and the speech engine(s) it uses.
    private static string LiveSummary()
    {
        var s = Services.LiveSettings.Settings;
        if (!s.IsConfigured) return Loc.Get("pc_live_not_configured");

        // One-step mode names its single engine. Two-step mode names one engine when speech and
        // translation use the same vendor, otherwise "A + B". The result reads "Mode · engines".
        var engines = s.Mode == LiveSubtitleMode.OneStep
            ? SettingsText.Vendor(s.OneStep)
            : s.Speech == s.Translation ? SettingsText.Vendor(s.Speech)
                                        : SettingsText.Vendor(s.Speech) + " + " + SettingsText.Vendor(s.Translation);
        return SettingsText.Mode(s.Mode) + " · " + engines;
    }

    // Empty follows the system language.
    private static string LanguageLabel(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return Loc.Get("language_system");
        // A tag missing from Loc.Supported gives a default tuple whose Name is null, so the raw
        // tag is shown instead.
        return Loc.Supported.FirstOrDefault(l => l.Tag == tag).Name ?? tag;
    }

    private async Task ChooseLanguage()
    {
        var current = Settings.Language;
        var tags = new List<string> { "" };
        tags.AddRange(Loc.Supported.Select(l => l.Tag));
        var labels = new List<string> { Loc.Get("language_system") };
        labels.AddRange(Loc.Supported.Select(l => l.Name));

        // A cancelled dialog (null), or picking the current language again, returns without saving
        // anything.
        if (await Opener.Window.DialogHost.ChooseAsync(Loc.Get("settings_language"), labels, tags.IndexOf(current))
                is not int chosen
            || tags[chosen] == current)
            return;

        var tag = tags[chosen];
        // Saved and applied before Render, so every row, and the title, is drawn in the new
        // language. Update would redraw before Loc.Apply.
        Services.Settings.Update(s => s with { Language = tag });
        Loc.Apply(tag);
        Render();
    }

    /// <summary>
    /// Registry errors read as "not default", so drawing the page never throws.
    /// </summary>
    private static bool SafeIsDefault()
    {
        try
        {
            return FileAssociations.IsDefaultForVideo();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException
                                     or IOException)
        {
            return false;
        }
    }

    private static bool SafeIsRegistered()
    {
        try
        {
            return FileAssociations.IsRegistered();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException
                                     or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Failure is logged and toasted here, so callers only check the result.
    /// </summary>
    private static bool TryRegister()
    {
        try
        {
            FileAssociations.Register(Loc.Get("pc_open_with_label"));
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException
                                     or IOException)
        {
            Services.Log("register associations: " + ex.Message);
            Opener.Window.Toast(Loc.Get("pc_settings_register_failed"), longer: false);
            return false;
        }
    }

    private async Task MakeDefault()
    {
        // If registering fails, the dialog is never shown.
        if (!TryRegister()) return;

        Render();   // the registration row's value has changed — don't leave it showing the old one

        // Windows 10 and 11 refuse an app's request to become the default
        // directly; the user picks it in Settings. Open that page, so the
        // confirmation below leads somewhere rather than into silence.
        if (!await Opener.Window.DialogHost.ConfirmAsync(
                Loc.Get("pc_settings_default_video"),
                Loc.Get("pc_settings_default_video_message"),
                Loc.Get("pc_settings_open_windows_settings")))
            return;

        FileAssociations.OpenDefaultAppsSettings();
    }

    // Whether the Explorer / Start menu entries exist at all. Read from the
    // registry separately from the default-app row above: the two are
    // independent, and a Win11 modern package can be the default without ever
    // putting OSViewer on the classic menu.
    private async Task ToggleExplorerMenu()
    {
        // Adding the entries needs no confirmation; only removing them asks first. Render runs on
        // both paths, even when registering failed.
        if (!SafeIsRegistered())
        {
            if (TryRegister())
                Opener.Window.Toast(Loc.Get("pc_settings_registered_toast"), longer: false);
            Render();
            return;
        }

        if (!await Opener.Window.DialogHost.ConfirmAsync(
                Loc.Get("pc_settings_explorer_menu"),
                Loc.Get("pc_settings_unregister_message"),
                Loc.Get("pc_settings_unregister")))
            return;

        // Render follows whatever the outcome, so the row shows what the registry now says, not
        // what was attempted.
        try
        {
            FileAssociations.Unregister();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                      or UnauthorizedAccessException
                                      or IOException)
        {
            Services.Log("unregister associations: " + ex.Message);
            Opener.Window.Toast(Loc.Get("pc_settings_register_failed"), longer: false);
        }
        Render();
    }

    /// <summary>
    /// 1.25 reads "125%".
    /// </summary>
    private static string Percent(double scale) => $"{(int)Math.Round(scale * 100)}%";

    // The stored values stay the language-neutral identifiers they always
    // were; only the rows show words.
    private static string EncodingLabel(string value) => value switch
    {
        AppSettings.EncodingAuto => Loc.Get("encoding_auto"),
        _      => value,
    };

    /// <summary>
    /// Colours outside this list show as RGB hex with alpha dropped: 0x80FF0000 reads "#FF0000".
    /// </summary>
    private static string ColorLabel(uint color) => color switch
    {
        0xFFFFFFFF => Loc.Get("color_white"),
        0xFFFFE14D => Loc.Get("color_yellow"),
        0xFF7CE0FF => Loc.Get("pc_color_cyan"),
        0xFF9DFF9D => Loc.Get("pc_color_green"),
        _          => $"#{color & 0xFFFFFF:X6}",
    };

    // 0 is no outline at all, and says so.
    private static string BorderLabel(double value) =>
        value <= 0 ? Loc.Get("pc_settings_border_none")
                   : value.ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// Any value other than Top reads as bottom.
    /// </summary>
    private static string PositionLabel(SubtitlePosition position) => Loc.Get(
        position == SubtitlePosition.Top ? "pc_position_top" : "pc_position_bottom");

    private static string MarginLabel(int value) => value.ToString(CultureInfo.CurrentCulture);

    // Empty means the default face, and says so.
    private static string FontLabel(string font) =>
        string.IsNullOrEmpty(font) ? Loc.Get("pc_font_default") : font;

    private async Task ChooseFont()
    {
        var ui = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
        var english = XmlLanguage.GetLanguage("en-us");

        // Installed fonts, off the UI thread. The English name is what is
        // stored; the label adds what the face is called in this locale.
        var fonts = await Task.Run(() => Fonts.SystemFontFamilies
            .Select(f =>
            {
                var name = f.FamilyNames.TryGetValue(english, out var en) ? en : f.Source;
                // The local name is added only when it differs from the English one: "Local
                // (English)". DistinctBy keeps the first face for each English name.
                var display = f.FamilyNames.TryGetValue(ui, out var local) && local != name
                    ? local + " (" + name + ")"
                    : name;
                return (Name: name, Display: display);
            })
            .DistinctBy(f => f.Name)
            .OrderBy(f => f.Display, StringComparer.CurrentCultureIgnoreCase)
            .ToList());

        var labels  = new List<string> { Loc.Get("pc_font_default") }
                      .Concat(fonts.Select(f => f.Display)).ToList();
        var current = Settings.SubtitleFont;
        // Fonts sit one place lower than their labels because index 0 is the default face. A
        // stored font that is not installed gives FindIndex -1, and -1 + 1 = 0, so the default
        // entry is preselected.
        var index   = string.IsNullOrEmpty(current)
            ? 0
            : fonts.FindIndex(f => string.Equals(f.Name, current, StringComparison.OrdinalIgnoreCase)) + 1;

        if (await Opener.Window.DialogHost.ChooseAsync(Loc.Get("pc_settings_subtitle_font"), labels, index)
                is not int chosen)
            return;

        // Choosing the default entry stores the empty string.
        var font = chosen == 0 ? "" : fonts[chosen - 1].Name;
        Update(x => x with { SubtitleFont = font });
    }

    /// <summary>
    /// Any value other than Always or Never reads as ask.
    /// </summary>
    private static string ResumeLabel(ResumeMode mode) => Loc.Get(mode switch
    {
        ResumeMode.Always => "resume_always",
        ResumeMode.Never  => "resume_never",
        _                 => "resume_ask",
    });

    // One control for the four independent adjustments: one focusable row
    // per adjustment with − and + beside it, Close ending the panel. Every
    // change is clamped and persisted straight through.
    private static readonly (string Key, string More, string Less,
        Func<PictureAdjustment, int> Get, Func<PictureAdjustment, int, PictureAdjustment> Set)[] PictureRows =
    {
        ("picture_warmth",     "picture_warm",   "picture_cool",
            p => p.Warmth,     (p, v) => p with { Warmth = v }),
        ("picture_saturation", "picture_vivid",  "picture_muted",
            p => p.Saturation, (p, v) => p with { Saturation = v }),
        ("picture_brightness", "picture_bright", "picture_dark",
            p => p.Brightness, (p, v) => p with { Brightness = v }),
        ("picture_contrast",   "picture_high",   "picture_low",
            p => p.Contrast,   (p, v) => p with { Contrast = v }),
    };

    /// <summary>
    /// Positive values use the "more" word and negative ones the "less" word with the sign removed:
    /// -2 with picture_cool formats 2. Zero reads as the default.
    /// </summary>
    private static string DescribePicture(int value, string more, string less)
    {
        if (value > 0) return Loc.Format(more, value);
        if (value < 0) return Loc.Format(less, -value);
        return Loc.Get("picture_default");
    }

    // Only the adjustments that differ from neutral are named.
    private static string PictureSummary(PictureAdjustment picture)
    {
        if (picture.IsNeutral) return Loc.Get("picture_default");
        return string.Join(" · ", PictureRows
            .Where(r => r.Get(picture) != 0)
            .Select(r => DescribePicture(r.Get(picture), r.More, r.Less)));
    }

    private async Task ShowPicturePanel()
    {
        // Filled in PictureRows order; Refresh writes values[i] from PictureRows[i], so the two
        // must stay the same length and order.
        var values = new List<TextBlock>();

        var panel = new StackPanel { MinWidth = 420 };
        IInputElement? first = null;
        foreach (var row in PictureRows)
        {
            var line = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A fixed 130-wide value column keeps the + button from shifting as the text changes
            // length.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            line.Children.Add(new TextBlock
            {
                Text = Loc.Get(row.Key),
                FontSize = 17,
                Foreground = (Brush)FindResource("Brush.TextPrimary"),
                VerticalAlignment = VerticalAlignment.Center,
            });

            var lower = new Button
            {
                Content = "−",
                Style = (Style)FindResource("Button.Pill"),
                Padding = new Thickness(0),
                MinWidth = 44,
            };
            var raise = new Button
            {
                Content = "+",
                Style = (Style)FindResource("Button.Pill"),
                Padding = new Thickness(0),
                MinWidth = 44,
            };
            var label = new TextBlock
            {
                FontSize = 15,
                Foreground = (Brush)FindResource("Brush.Accent"),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            values.Add(label);

            Grid.SetColumn(lower, 1);
            Grid.SetColumn(label, 2);
            Grid.SetColumn(raise, 3);
            line.Children.Add(lower);
            line.Children.Add(label);
            line.Children.Add(raise);

            // Reads the stored value inside the transform rather than a captured one, so repeated
            // clicks build on each other, and clamps to -5..5: at 5, + leaves it at 5. It goes
            // through Services.Settings.Update, not Update, so the page list behind the panel is
            // not redrawn on every click.
            void Adjust(int delta)
            {
                Services.Settings.Update(s => s with
                {
                    Picture = row.Set(s.Picture, Math.Clamp(row.Get(s.Picture) + delta, PictureAdjustment.Min, PictureAdjustment.Max)),
                });
                Refresh();
            }
            lower.Click += (_, _) => Adjust(-1);
            raise.Click += (_, _) => Adjust(+1);

            // The panel opens with focus on the first row's − button.
            first ??= lower;
            panel.Children.Add(line);
        }

        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0),
        };
        var reset = new Button
        {
            Content = Loc.Get("picture_reset"),
            Style = (Style)FindResource("Button.Pill"),
        };
        reset.Click += (_, _) =>
        {
            // Sets all four adjustments to 0 at once.
            Services.Settings.Update(s => s with { Picture = new PictureAdjustment(0, 0, 0, 0) });
            Refresh();
        };
        var done = new Button
        {
            Content = Loc.Get("action_close"),
            Style = (Style)FindResource("Button.PillAccent"),
            Margin = new Thickness(8, 0, 0, 0),
        };
        done.Click += (_, _) => Opener.Window.DialogHost.Dismiss();
        bottom.Children.Add(reset);
        bottom.Children.Add(done);
        panel.Children.Add(bottom);

        // Fills the value labels before the panel is shown; until then they are empty.
        Refresh();
        await Opener.Window.DialogHost.ShowAsync(Loc.Get("settings_picture"), panel, first);
        // The list was left alone while the panel was open, so the Picture row's summary only
        // catches up here, once the panel has closed.
        Render();

        void Refresh()
        {
            var p = Settings.Picture;
            for (int i = 0; i < PictureRows.Length; i++)
                values[i].Text = DescribePicture(PictureRows[i].Get(p), PictureRows[i].More, PictureRows[i].Less);
        }
    }

    /// <summary>
    /// Empties the local copies and thumbnails, reports the outcome with a
    /// toast, and measures again.
    /// </summary>
    private async Task ClearCache()
    {
        var cleared = true;
        // The DirectoryNotFoundException catch has to stay ahead of the filtered one. It is itself
        // an IOException, so in second place it would be logged and reported as a failed clear.
        try
        {
            // Off the UI thread: it is a directory walk, and the app already
            // measures these folders in the background — removing them is no
            // different.
            await Task.Run(() =>
            {
                Services.LocalCopies.Clear();
                Services.Thumbnails.Clear();
            });
        }
        catch (DirectoryNotFoundException) { }   // a folder the app has not made yet
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.Log("clear cache: " + ex.Message);
            cleared = false;
        }
        Opener.Window.Toast(Loc.Get(cleared ? "cache_cleared" : "pc_settings_cache_clear_failed"),
            longer: false);
        // Measured again so the row shows the new size. After a failed clear it shows what is
        // left.
        await MeasureCacheAsync();
    }

    // The informational version without its build-metadata suffix, or the
    // assembly version when there is none.
    private static string Version()
    {
        // GetEntryAssembly can return null, so this assembly stands in for it.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(SettingsView).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            // Everything from the first '+' on is dropped: "X.Y.Z+meta" shows as "X.Y.Z".
            var plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational.Substring(0, plus);
        }
        // ToString(3) gives major.minor.build. With no version at all the row is empty.
        return assembly.GetName().Version?.ToString(3) ?? "";
    }

    // About: the third-party notices are bundled as a text file next to the
    // binary rather than baked in, so updating them doesn't need a recompile.
    private static async Task ShowLicenses()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.txt");
        string notices;
        try
        {
            // A missing file and an IOException both give the bundled fallback text.
            notices = File.Exists(path)
                ? await File.ReadAllTextAsync(path)
                : Loc.Get("pc_licenses_fallback");
        }
        catch (IOException) { notices = Loc.Get("pc_licenses_fallback"); }

        // A read-only TextBox rather than a Label, because a Label's text
        // can't be scrolled and can't be selected. MaxHeight paired with its
        // own scroll bar so text taller than the screen scrolls within the
        // panel instead of pushing the close button off it.
        var text = new TextBox
        {
            Text = notices,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(240, Opener.Window.ActualHeight - 260),
            Width = 560,
            FontSize = 13,
            Background = Brushes.Transparent,  // TextBox has no Style that clears its own chrome, so the runs inside one wouldn't read as a panel of text on the page
            BorderThickness = new Thickness(0),
            Foreground = (Brush)System.Windows.Application.Current.FindResource("Brush.TextPrimary"),
            FocusVisualStyle = null,   // a raised frame around the whole block is noise on something nobody is meant to focus
        };

        var close = new Button
        {
            Content = Loc.Get("action_close"),
            Style = (Style)System.Windows.Application.Current.FindResource("Button.PillAccent"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        close.Click += (_, _) => Opener.Window.DialogHost.Dismiss();

        // MaxHeight keeps at least 240: an 900-high window allows 640, and a 400-high one still
        // gets 240.
        var panel = new StackPanel();
        panel.Children.Add(text);
        panel.Children.Add(close);

        await Opener.Window.DialogHost.ShowAsync(Loc.Get("settings_licenses"), panel, text);
    }


    // Map a saved value back onto its position, tolerating a value that is no
    // longer one of the offered steps (a settings file edited by hand, say):
    // present it as unchecked rather than as whatever happens to be index 0.
    private static int IndexOf<T>(IReadOnlyList<T> list, T value)
    {
        // Equality is exact, so for doubles 1.25 matches only 1.25 and not a near value.
        for (int i = 0; i < list.Count; i++)
            if (EqualityComparer<T>.Default.Equals(list[i], value)) return i;
        return -1;
    }

    /// <summary>
    /// In seconds. A stored value missing from this list gets index -1, as it would through
    /// IndexOf.
    /// </summary>
    private static readonly int[] SeekSteps = { 5, 10, 15, 30, 60 };

    // Steps for the outline, in the same unit the renderer takes; the first
    // is no outline at all.
    private static readonly double[] Borders = { 0, 1, 2, 3, 4, 5 };

    // Steps for the bottom margin, in pixels of a 720-line video.
    private static readonly int[] Margins = { 0, 18, 36, 54, 72, 100 };
}
