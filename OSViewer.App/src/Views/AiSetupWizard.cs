using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OSViewer.Ai;
using OSViewer.App.Services;
using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

/// <summary>The new user's assistant: it asks, and sets up the whole translation by itself. A
/// person only answers plain questions — "is it on this computer?" — and picks from a numbered list;
/// the model, the server and every key are filled in for them, and where a key is needed the page
/// that makes one is named.</summary>
internal sealed class AiSetupWizard(AiClientFactory ai, CancellationToken ct)
{
    /// <summary>
    /// This assumes the main window is open whenever the wizard runs.
    /// </summary>
    private static MainWindow Window => Opener.Window!;

    private LiveSubtitleSettings _draft = new();

    /// <summary>Runs the questions and returns the finished setup, or null if the person leaves.</summary>
    public async Task<LiveSubtitleSettings?> RunAsync(LiveSubtitleSettings current)
    {
        // The draft starts from the current settings, so each plan below is applied on top of what
        // is already set.
        _draft = current;
        int? where = await Ask("wizard_where", null,
        [
            Option("wizard_where_cloud", "wizard_where_cloud_detail"),
            Option("wizard_where_local", "wizard_where_local_detail"),
            Option("wizard_where_unsure", "wizard_where_unsure_detail")
        ]);
        // "Unsure" goes straight to the Gemini cloud plan, skipping the company list. A dismissed
        // question (null) ends the wizard.
        return where switch { 0 => await AskVendor(), 1 => await AskLocalApp(), 2 => await UseCloud(AiVendor.Gemini), _ => null };
    }

    // ---- in the sky: one company does the subtitling, or a voice and a brain ----

    private async Task<LiveSubtitleSettings?> AskVendor()
    {
        IReadOnlyList<AiVendor> vendors = LiveSetupPlans.CloudVendors;
        int? choice = await Ask("wizard_vendor", Loc.Get("wizard_vendor_message"),
            vendors.Select(v => (VendorChoice(v), (string?)Loc.Get(VendorDetailKey(v)))).ToList());
        // The answer is an index into the same list the options were built from, so both must keep
        // one order.
        return choice is { } pick ? await UseCloud(vendors[pick]) : null;
    }

    /// <summary>
    /// Any company not named here gets the Grok detail text.
    /// </summary>
    private static string VendorDetailKey(AiVendor vendor) => vendor switch
    {
        AiVendor.Gemini => "wizard_vendor_gemini",
        AiVendor.OpenAi => "wizard_vendor_openai",
        AiVendor.Claude => "wizard_vendor_claude",
        _ => "wizard_vendor_grok"
    };

    /// <summary>Chooses who hears the speech as well, where that matters, then the keys.</summary>
    private async Task<LiveSubtitleSettings?> UseCloud(AiVendor vendor)
    {
        AiVendor? speechVendor = null;
        if (LiveSetupPlans.ForCloud(vendor) == CloudSetup.NeedsSpeechVendor)
        {
            // Only plans that need a separate voice ask this. Leaving here abandons the whole
            // setup.
            if (await AskCloudSpeech("wizard_speech_claude") is not AiVendor chosen) return null;
            speechVendor = chosen;
        }
        _draft = LiveSetupPlans.Cloud(_draft, vendor, speechVendor);
        return await AskKeys();
    }

    /// <summary>Asks which company turns the speech into words.</summary>
    private async Task<AiVendor?> AskCloudSpeech(string messageKey)
    {
        IReadOnlyList<AiVendor> vendors = LiveSetupPlans.CloudSpeechVendors;
        int? choice = await Ask("wizard_speech", Loc.Get(messageKey), vendors.Select(v => (VendorChoice(v), (string?)null)).ToList());
        return choice is { } pick ? vendors[pick] : null;
    }

    // ---- on this computer: one program runs the model ----

    private async Task<LiveSubtitleSettings?> AskLocalApp()
    {
        // The entry with an empty name stands for any other program and is shown with its own
        // localised title.
        int? app = await Ask("wizard_app", null, LocalApps.Select(a => (a.Name.Length > 0 ? a.Name : Loc.Get("wizard_app_other"),
            (string?)Loc.Format("wizard_app_port", a.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)))).ToList());
        if (app is not { } chosen) return null;
        (string url, string model)? server = await AskServerUrl("wizard_url", $"http://127.0.0.1:{LocalApps[chosen].Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}/v1");
        return server is { } found ? await AskHears(found.url, found.model) : null;
    }

    /// <summary>Asks for the server, reads its address off what was pasted, and lets it choose a model
    /// from what it has — a model is asked about, never typed, unless there is nothing to list yet.</summary>
    private async Task<(string url, string model)?> AskServerUrl(string titleKey, string example)
    {
        while (true)
        {
            string? pasted = await Window.DialogHost.PromptAsync(Loc.Get(titleKey), example, example);
            // A blank answer or a cancelled wizard ends the whole setup with null. It does not ask
            // again.
            if (string.IsNullOrWhiteSpace(pasted) || ct.IsCancellationRequested) return null;
            pasted = pasted.Trim();
            Window.Toast(Loc.Get("wizard_connecting"), longer: false);
            IReadOnlyList<string> models;
            try { models = await ai.ModelsAsync(AiVendor.SelfHosted, pasted, "", ModelUse.OneStep, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
            catch (Exception error)
            {
                // The only option is to try again. Dismissing it ends the wizard, and choosing it
                // goes back to the address prompt.
                int? retry = await Ask("wizard_connect_failed", Loc.Format("wizard_connect_failed_message", SettingsText.LiveError(error)), [Option("wizard_retry_url", null)]);
                if (retry is null) return null;
                continue;
            }
            // With no models listed, the model is left empty. With exactly one, it is taken
            // without asking. Only two or more bring up a list.
            switch (models.Count)
            {
                case 0:
                    return (pasted, "");           // nothing listed; the model field is there to fill in
                case 1:
                    return (pasted, models[0]);    // one model, and it is the one
                default:
                    int? chose = await Ask("wizard_model", null, models.Select(m => (m, (string?)null)).ToList());
                    return chose is { } index ? (pasted, models[index]) : null;
            }
        }
    }

    /// <summary>The programs that run a model here, asked about by name, with the port each uses by
    /// default; the last is any other.</summary>
    private static readonly (string Name, int Port)[] LocalApps = [("Ollama", 11434), ("LM Studio", 1234), ("", 8080)];

    private async Task<LiveSubtitleSettings?> AskHears(string url, string model)
    {
        int? hears = await Ask("wizard_hears", null,
        [
            Option("wizard_hears_yes", "wizard_hears_yes_detail"),
            Option("wizard_hears_no", "wizard_hears_no_detail"),
            Option("wizard_hears_unsure", "wizard_hears_unsure_detail")
        ]);
        // 0 is a server that hears speech, 1 is one that only translates, and 2 sends a probe to
        // find out.
        return hears switch
        {
            0 => await UseOneStepServer(url, model),
            1 => await UseTranslationServer(url, model),
            2 => await DetectHearing(url, model),
            _ => null
        };
    }

    private async Task<LiveSubtitleSettings?> UseOneStepServer(string url, string model)
    {
        _draft = LiveSetupPlans.OneStepServer(_draft, url, model);
        return await AskKeys();
    }

    /// <summary>Sends a moment of silence as speech and sees whether the server takes it.</summary>
    private async Task<LiveSubtitleSettings?> DetectHearing(string url, string model)
    {
        Window.Toast(Loc.Get("wizard_checking"), longer: false);
        LiveSubtitleSettings draft = LiveSetupPlans.OneStepServer(_draft, url, model);
        bool heard;
        try
        {
            // One second of silence, 16000 samples at 16000 Hz, is sent as speech. Any failure
            // other than our own cancellation counts as "does not hear". A cancel ends the wizard
            // instead of falling through to the translation path.
            await ai.SpeechTranslator(draft).TranslateAsync(Wav.Of(new short[SpeechChunker.SampleRate], SpeechChunker.SampleRate), [], draft.EffectiveTargetLanguage(Loc.SystemCulture), ct);
            heard = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch { heard = false; }
        Window.Toast(Loc.Get(heard ? "wizard_hears_detected" : "wizard_hears_not_detected"), longer: false);
        // The result is shown first, then the matching plan is applied with the same address and
        // model.
        return heard ? await UseOneStepServer(url, model) : await UseTranslationServer(url, model);
    }

    private async Task<LiveSubtitleSettings?> UseTranslationServer(string url, string model)
    {
        _draft = LiveSetupPlans.TranslationServer(_draft, url, model);
        return await AskWhisper();
    }

    // ---- who turns the speech into words ----

    private async Task<LiveSubtitleSettings?> AskWhisper()
    {
        // 0 is a self-hosted speech server and 1 is a cloud company. Any other answer ends the
        // wizard.
        int? choice = await Ask("wizard_whisper", Loc.Get("live_whisper_note"),
        [
            Option("wizard_whisper_yes", "wizard_whisper_yes_detail"),
            Option("wizard_whisper_no", "wizard_whisper_no_detail")
        ]);
        switch (choice)
        {
            case 0:
            {
                string? url = await Window.DialogHost.PromptAsync(Loc.Get("wizard_whisper_url"), "http://192.168.0.10:8081/v1", "http://192.168.0.10:8081/v1");
                // A blank address ends the wizard.
                if (string.IsNullOrWhiteSpace(url)) return null;
                _draft = LiveSetupPlans.SelfHostedSpeech(_draft, url);
                break;
            }
            case 1:
                // Declining to pick a company ends the wizard.
                if (await AskCloudSpeech("wizard_speech_local") is not AiVendor speech) return null;
                _draft = LiveSetupPlans.CloudSpeech(_draft, speech);
                break;
            default:
                return null;
        }
        return await AskKeys();
    }

    // ---- what the plan still needs ----

    /// <summary>Asks for every key the chosen plan still needs; a key not given is not invented.</summary>
    private async Task<LiveSubtitleSettings?> AskKeys()
    {
        IReadOnlyList<AiVendor> missing = LiveSetupPlans.MissingKeys(_draft);
        // When nothing is missing, the plan is returned without asking about keys.
        if (missing.Count == 0) return _draft;
        string which = string.Join(", ", missing.Select(SettingsText.Vendor));
        string message = Loc.Format("wizard_keys_message", which) + "\n\n"
                       + string.Join("\n", missing.Select(v => SettingsText.Vendor(v) + " — " + KeyPages[v]));
        if (await Ask("wizard_keys", message, [Option("wizard_keys_type", null)]) is null) return null;
        foreach (AiVendor vendor in missing)
        {
            string? key = await Window.DialogHost.PromptAsync(Loc.Format("live_api_key", SettingsText.Vendor(vendor)), "", KeyPages[vendor], password: true);
            // A blank key abandons the whole setup, including keys already typed in this loop.
            if (string.IsNullOrWhiteSpace(key)) return null;
            // The key is trimmed, and it replaces any earlier key for that company.
            _draft = _draft with { ApiKeys = _draft.ApiKeys.SetItem(vendor, key.Trim()) };
        }
        return _draft;
    }

    // ---- the questions ----

    private Task<int?> Ask(string questionKey, string? message, IReadOnlyList<(string Title, string? Detail)> options)
        => ct.IsCancellationRequested ? Task.FromResult<int?>(null) : SettingsDialogs.AskAsync(Loc.Get(questionKey), message, options);

    /// <summary>
    /// A null detail key gives an option with no detail line.
    /// </summary>
    private static (string, string?) Option(string titleKey, string? detailKey)
        => (Loc.Get(titleKey), detailKey is null ? null : Loc.Get(detailKey));

    /// <summary>The name of a company, with Google's marked as the recommended one.</summary>
    private static string VendorChoice(AiVendor vendor) => vendor == AiVendor.Gemini
        ? Loc.Format("live_recommended", SettingsText.Vendor(vendor))
        : SettingsText.Vendor(vendor);

    /// <summary>Where each company's own key is made.</summary>
    private static readonly Dictionary<AiVendor, string> KeyPages = new()
    {
        [AiVendor.Gemini] = "aistudio.google.com/apikey",
        [AiVendor.OpenAi] = "platform.openai.com/api-keys",
        [AiVendor.Claude] = "console.anthropic.com",
        [AiVendor.Grok] = "console.x.ai"
    };
}
