/*
 * Builds the live AI subtitle settings page as a list of rows that is rebuilt from the stored
 * settings after every change. Each row's action opens a choice or text dialog and writes the
 * picked value back through UpdateLive, which stores it, clears the last test result and
 * re-renders. Model lists are fetched from the chosen vendor. The test sends one second of
 * silence, plus a sample sentence in two-step mode, along the configured path and reports stage
 * timings. The setup wizard replaces the settings wholesale and then runs that test. Starting a
 * model fetch, test or wizard cancels the previous one of its kind, and closing the page cancels
 * all three.
 */
using System.Diagnostics;
using System.Windows.Controls;
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Ai;

namespace OSViewer.App.Views;

/// Settings page for live AI subtitles.
public sealed class LiveSubtitleSettingsView : UserControl, IPage
{
    const string ServerHint = "http://192.168.0.10:8080/v1";
    /// <summary>
    /// In two-step mode this sentence goes to the translator, and its translation is appended to
    /// the test result.
    /// </summary>
    const string TestLine = "Where are you going this late at night?";
    /// Target languages offered (BCP-47), listed after the device language.
    static readonly string[] TargetLanguages =
        ["ko", "en", "ja", "zh-TW", "zh-CN", "es", "fr", "de", "pt", "ru", "ar", "th", "vi", "id"];

    static AppServices Services => App.Services;
    static LiveSubtitleSettings Live => Services.LiveSettings.Settings;
    readonly AiClientFactory _ai = new(App.Services.Http);
    readonly SettingsList _list;
    /// <summary>
    /// _first limits focusing the first row to the first showing; _manualOpen never resets, so once
    /// set the manual rows stay visible even while setup is incomplete.
    /// </summary>
    bool _first = true, _manualOpen;
    string _testResult = "";
    /// <summary>
    /// Each source belongs to the latest run of its kind; a new run cancels the old one and
    /// replaces it here.
    /// </summary>
    CancellationTokenSource? _test, _models, _wizard;

    public LiveSubtitleSettingsView()
    {
        Focusable = false;
        _list = new SettingsList(Loc.Get("settings_section_live"));
        Content = _list.Root;
    }

    public void OnShown() { Render(); if (_first) { _list.FocusFirst(); } _first = false; }

    /// <summary>
    /// Cancelled runs check their own token after each await and drop their results.
    /// </summary>
    public void OnClosed() { _test?.Cancel(); _models?.Cancel(); _wizard?.Cancel(); }

    // MARK: - Store
    void UpdateLive(Func<LiveSubtitleSettings, LiveSubtitleSettings> transform)
    {
        Services.LiveSettings.Update(transform);
        // Any settings change makes the previous test outcome stale, so it is cleared before the
        // rows are rebuilt.
        _testResult = "";
        Render();
    }

    // MARK: - Tree

    void Render()
    {
        // Labels and initial dialog indexes come from this snapshot, while the write-backs use "x
        // with" so they apply to whatever is stored when the choice is made.
        LiveSubtitleSettings s = Live;
        var rows = new List<SettingRow>
        {
            new SettingItem("wizard", Loc.Get("live_wizard"), Loc.Get("live_wizard_summary"), () => RunWizard())
        };

        // The manual rows stay behind one item until asked for or until the setup is complete.
        if (!_manualOpen && !s.IsConfigured)
        {
            rows.Add(new SettingItem("manual", Loc.Get("live_manual"), Loc.Get("live_manual_summary"),
                () => { _manualOpen = true; Render(); }));
        }
        else
        {
            // The dialog index is cast directly to and from the enum, which matches only while its
            // values run 0, 1, 2 in declaration order.
            rows.Add(new SettingItem("mode", Loc.Get("live_mode"), SettingsText.Mode(s.Mode), () =>
                SettingsDialogs.Choose("live_mode",
                    Enum.GetValues<LiveSubtitleMode>().Select(SettingsText.Mode).ToList(), (int)s.Mode,
                    i => UpdateLive(x => x with { Mode = (LiveSubtitleMode)i }))));
            rows.Add(new SettingNote(Loc.Get(s.Mode == LiveSubtitleMode.OneStep ? "live_guide_one_step" : "live_guide_two_step")));
            rows.AddRange(s.Mode == LiveSubtitleMode.OneStep ? OneStepRows(s) : TwoStepRows(s));
        }

        rows.Add(new SettingItem("target", Loc.Get("live_target_language"), TargetLabel(s.TargetLanguage), () =>
        {
            var values = new List<string> { "" }; // first = the device language
            values.AddRange(TargetLanguages);
            // Blank stays "" and maps to index 0. A stored tag outside the list, such as "it",
            // gives IndexOf -1 as the current index. Picking index 0 stores "", the device
            // language.
            string stored = string.IsNullOrWhiteSpace(s.TargetLanguage) ? "" : s.TargetLanguage.Trim();
            SettingsDialogs.Choose("live_target_language", values.Select(TargetLabel).ToList(), values.IndexOf(stored),
                i => UpdateLive(x => x with { TargetLanguage = values[i] }));
        }));
        rows.Add(new SettingItem("priority", Loc.Get("live_priority"), PriorityLabel(s.Priority), () =>
            SettingsDialogs.Choose("live_priority",
                Enum.GetValues<SubtitlePriority>().Select(PriorityDetail).ToList(), (int)s.Priority,
                i => UpdateLive(x => x with { Priority = (SubtitlePriority)i }))));
        rows.Add(new SettingItem("test", Loc.Get("live_test"), _testResult, () => TestLive()));
        _list.Render(rows);
    }

    IEnumerable<SettingRow> OneStepRows(LiveSubtitleSettings s)
    {
        yield return new SettingItem("one_step", Loc.Get("live_one_step_ai"), SettingsText.Vendor(s.OneStep), () =>
        {
            // Only speech-translating vendors are offered. Switching vendor clears the model so
            // the new vendor's default applies.
            var values = Enum.GetValues<AiVendor>().Where(v => v.CanTranslateSpeech()).ToList();
            SettingsDialogs.Choose("live_one_step_ai",
                values.Select(OneStepVendorLabel).ToList(), values.IndexOf(s.OneStep),
                i => UpdateLive(x => x with { OneStep = values[i], OneStepModel = "" }));
        });
        yield return EndpointRow("one_step_url", s.OneStep, "live_server_url", s.OneStepUrl,
            url => UpdateLive(x => x with { OneStepUrl = url }));
        yield return ModelRow("one_step_model", "live_model", s.OneStep, s.OneStepUrl, ModelUse.OneStep,
            s.OneStepModel, s.OneStep.DefaultOneStepModel(), model => UpdateLive(x => x with { OneStepModel = model }));
    }

    IEnumerable<SettingRow> TwoStepRows(LiveSubtitleSettings s)
    {
        yield return new SettingItem("speech", Loc.Get("live_speech"), SettingsText.Vendor(s.Speech), () =>
        {
            var values = Enum.GetValues<AiVendor>().Where(v => v.CanTranscribe()).ToList();
            SettingsDialogs.Choose("live_speech", values.Select(SettingsText.Vendor).ToList(), values.IndexOf(s.Speech),
                i => UpdateLive(x => x with { Speech = values[i], SpeechModel = "" }));
        });
        yield return EndpointRow("speech_url", s.Speech, "live_speech_url", s.SpeechUrl,
            url => UpdateLive(x => x with { SpeechUrl = url }));
        if (s.Speech == AiVendor.SelfHosted) { yield return new SettingNote(Loc.Get("live_whisper_note")); }
        // Vendors with an empty default speech model get no speech model row.
        if (s.Speech.DefaultSpeechModel().Length > 0)
        {
            yield return ModelRow("speech_model", "live_speech_model", s.Speech, s.SpeechUrl, ModelUse.Speech,
                s.SpeechModel, s.Speech.DefaultSpeechModel(), model => UpdateLive(x => x with { SpeechModel = model }));
        }

        yield return new SettingItem("translation", Loc.Get("live_translation"), SettingsText.Vendor(s.Translation), () =>
        {
            var values = Enum.GetValues<AiVendor>().ToList();
            SettingsDialogs.Choose("live_translation", values.Select(SettingsText.Vendor).ToList(), values.IndexOf(s.Translation),
                i => UpdateLive(x => x with { Translation = values[i], TranslationModel = "" }));
        });
        // Same account as speech: nothing new to enter, so no second key row.
        if (s.Translation == AiVendor.SelfHosted || s.Translation != s.Speech)
        {
            yield return EndpointRow("translation_url", s.Translation, "live_translation_url", s.TranslationUrl,
                url => UpdateLive(x => x with { TranslationUrl = url }));
        }

        yield return ModelRow("translation_model", "live_translation_model", s.Translation, s.TranslationUrl, ModelUse.Translation,
            s.TranslationModel, s.Translation.DefaultTranslationModel(),
            model => UpdateLive(x => x with { TranslationModel = model }));
    }

    /// <summary>
    /// Self-hosted vendors get a server URL row; others get an API key row whose id is built from
    /// the vendor, so it is the same row id wherever that vendor appears.
    /// </summary>
    SettingItem EndpointRow(string id, AiVendor vendor, string urlTitleKey, string url, Action<string> onUrl)
    {
        if (vendor == AiVendor.SelfHosted)
        {
            string title = Loc.Get(urlTitleKey);
            string detail = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? url[7..] : url;
            return new SettingItem(id, title, detail, () => AskText(title, url, ServerHint, false, onUrl));
        }

        string keyTitle = Loc.Format("live_api_key", SettingsText.Vendor(vendor));
        // The key is read at render time and prefilled in a masked prompt; the stored value is
        // trimmed.
        string key = Live.KeyOf(vendor);
        return new SettingItem("key_" + vendor, keyTitle, Loc.Get(key.Length == 0 ? "live_key_missing" : "live_key_set"),
            () => AskText(keyTitle, key, "", true, value => UpdateLive(x => x with { ApiKeys = x.ApiKeys.SetItem(vendor, value.Trim()) })));
    }

    SettingItem ModelRow(string id, string titleKey, AiVendor vendor, string serverUrl, ModelUse use,
        string model, string @default, Action<string> onModel)
    {
        string title = Loc.Get(titleKey);
        // An empty model means the vendor's default, shown by name through the formatted label.
        string detail = model.Length > 0 ? model : Loc.Format("live_model_default", @default);
        return new SettingItem(id, title, detail, () => ChooseModel(title, vendor, serverUrl, use, model, @default, onModel));
    }

    // MARK: - Actions

    async Task ChooseModel(string title, AiVendor vendor, string serverUrl, ModelUse use,
        string model, string @default, Action<string> onModel)
    {
        string key = Live.KeyOf(vendor);
        bool needsKey = vendor != AiVendor.SelfHosted;
        // Without a key for a hosted vendor, or a URL for a self-hosted one, the model list can't
        // be fetched, so the model is typed in with the default as hint.
        if (needsKey && key.Length == 0 || !needsKey && string.IsNullOrWhiteSpace(serverUrl))
        {
            await AskText(title, model, @default, false, onModel); // nothing to ask the account yet
            return;
        }

        _models?.Cancel();
        // The local cts lets later checks test this fetch's own token even after _models is
        // replaced.
        var cts = _models = new CancellationTokenSource();
        Opener.Window.Toast(Loc.Get("live_models_loading"), false);
        IReadOnlyList<string> models;
        try { models = await _ai.ModelsAsync(vendor, serverUrl, key, use, cts.Token); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
        catch (Exception e) { Opener.Window.Toast(Loc.Format("live_models_failed", SettingsText.LiveError(e)), true); await AskText(title, model, @default, false, onModel); return; }
        if (cts.IsCancellationRequested) { return; }

        var choices = new List<string> { "" }; // empty model - ask the server's default
        // Entry 0 already stands for the default, so its name is filtered out of the list. For
        // example, models [a, b, d] with default d give choices ["", a, b].
        choices.AddRange(models.Where(m => m != @default));
        var display = choices.Select(c => c.Length > 0 ? c : Loc.Format("live_model_default", @default)).ToList();
        // The extra "type in" entry sits at index choices.Count. Given choices ["", a, b], display
        // is [default, a, b, type in], and a pick of 3 opens the text prompt.
        display.Add(Loc.Get("live_model_type_in"));
        int? pick = await Opener.Window.DialogHost.ChooseAsync(title, display, choices.IndexOf(model));
        // Null means the dialog was dismissed, and nothing changes.
        if (pick is null) { return; }
        if (pick == choices.Count)
        {
            await AskText(title, model, @default, false, onModel);
        }
        else { onModel(choices[pick.Value]); }
    }

    static async Task AskText(string title, string initial, string hint, bool password, Action<string> onValue)
    {
        string? value = await Opener.Window.DialogHost.PromptAsync(title, initial, hint, password);
        // Null means the prompt was cancelled. Values are trimmed before the callback, so a blank
        // entry stores "".
        if (value is not null) { onValue(value.Trim()); }
    }

    // MARK: - Test

    async Task TestLive(bool report = false)
    {
        LiveSubtitleSettings config = Live;
        // Report is true only when called from the wizard, whose outcome is shown as a dialog
        // instead of a toast.
        if (!config.IsConfigured)
        {
            if (report) { await ShowWizardResult(Loc.Get("live_not_set_up"), false); }
            else { Opener.Window.Toast(Loc.Get("live_not_set_up"), false); }
            return;
        }

        _test?.Cancel();
        var cts = _test = new CancellationTokenSource();
        // The row shows the running label at once, until the result replaces it.
        _testResult = Loc.Get("live_test_running");
        Render();

        string target = config.EffectiveTargetLanguage(Loc.SystemCulture);
        // SampleRate zero samples make one second of silence at that rate; only whether each call
        // succeeds and how long it takes matters.
        byte[] silence = Wav.Of(new short[SpeechChunker.SampleRate], SpeechChunker.SampleRate); // a second of silence - only the path is on trial
        string result;
        bool ok;
        try
        {
            if (config.Mode == LiveSubtitleMode.OneStep)
            {
                (result, ok) = await Timed(Loc.Get("live_one_step_ai"), async () =>
                {
                    await _ai.SpeechTranslator(config).TranslateAsync(silence, [], target, cts.Token);
                    return "";
                }, cts.Token);
            }
            else
            {
                (string result, bool ok) speech = await Timed(Loc.Get("live_speech"), async () =>
                {
                    await _ai.Speech(config).TranscribeAsync(silence, null, cts.Token);
                    return "";
                }, cts.Token);
                (string result, bool ok) translation = await Timed(Loc.Get("live_translation"), async () =>
                {
                    string text = await _ai.Translator(config).TranslateAsync(TestLine, [], target, cts.Token);
                    return " · " + text;
                }, cts.Token);
                result = speech.result + "\n" + translation.result;
                ok = speech.ok && translation.ok;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }

        // A newer test or a page close may have cancelled this run during the awaits; its result
        // is dropped so it can't overwrite the newer one.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        // The row shows the result on one line; the toast or dialog gets the multi-line text.
        _testResult = result.Replace("\n", "  ·  ");
        Render();
        if (report) { await ShowWizardResult(result, ok); } else { Opener.Window.Toast(result, true); }
    }

    /// <summary>
    /// A stage that finishes in 1.23 s yields "&lt;stage&gt; 1.2s" plus the block's detail. The
    /// invariant culture keeps the decimal point as "." in every locale. Errors other than this
    /// token's cancellation become failure text with ok false.
    /// </summary>
    static async Task<(string result, bool ok)> Timed(string stage, Func<Task<string>> block, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            string detail = await block();
            return ($"{stage} {watch.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}s{detail}", true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception e) { return (Loc.Format("live_test_failed", stage, SettingsText.LiveError(e)), false); }
    }

    /// <summary>
    /// The title and closing message are both chosen by ok.
    /// </summary>
    static Task ShowWizardResult(string result, bool ok) =>
        Opener.Window.DialogHost.AlertAsync(
            Loc.Get(ok ? "wizard_done" : "wizard_failed"),
            result + "\n\n" + Loc.Get(ok ? "wizard_done_message" : "wizard_failed_message"));

    async Task RunWizard()
    {
        _wizard?.Cancel();
        var cts = _wizard = new CancellationTokenSource();
        var wizard = new AiSetupWizard(_ai, cts.Token);
        LiveSubtitleSettings? draft = await wizard.RunAsync(Live);
        // A null draft means the wizard was abandoned; a cancelled token means a newer wizard
        // started or the page closed.
        if (draft is null || cts.IsCancellationRequested) { return; }
        // The walkthrough set everything up - show what it chose, with its knobs still open.
        _manualOpen = true;
        UpdateLive(_ => draft);
        await TestLive(true);
    }

    // MARK: - Labels

    static string TargetLabel(string tag)
    {
        // Blank means the device language. Unknown tags fall back to the trimmed tag itself.
        if (string.IsNullOrWhiteSpace(tag)) { return Loc.Get("live_language_device"); }
        tag = tag.Trim();
        try
        {
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.GetCultureInfo(tag);
            string name = c.NativeName;
            // The native name, capitalised in its own culture; the tag when there is none.
            return name.Length > 0 ? char.ToUpper(name[0], c) + name[1..] : tag;
        }
        catch (System.Globalization.CultureNotFoundException) { return tag; }
    }

    /// <summary>
    /// Any value other than AiFirst or Manual is labelled as subtitles.
    /// </summary>
    static string PriorityLabel(SubtitlePriority priority) => Loc.Get(priority switch
    {
        SubtitlePriority.AiFirst => "live_priority_ai",
        SubtitlePriority.Manual => "live_priority_manual",
        _ => "live_priority_subtitles"
    });

    /// <summary>
    /// The priority dialog lists these longer descriptions, while the row shows the short label.
    /// </summary>
    static string PriorityDetail(SubtitlePriority priority) => Loc.Get(priority switch
    {
        SubtitlePriority.AiFirst => "live_priority_ai_detail",
        SubtitlePriority.Manual => "live_priority_manual_detail",
        _ => "live_priority_subtitles_detail"
    });

    /// <summary>
    /// Self-hosted gets its own label, OpenAI is marked as recommended, and any other vendor shows
    /// its plain name.
    /// </summary>
    static string OneStepVendorLabel(AiVendor vendor) => vendor switch
    {
        AiVendor.SelfHosted => Loc.Get("live_vendor_self_hosted_omni"),
        AiVendor.OpenAi => Loc.Format("live_recommended", SettingsText.Vendor(vendor)),
        _ => SettingsText.Vendor(vendor)
    };
}
