using System.Collections.Immutable;
using System.Globalization;

namespace OSViewer.Core.Domain;

/// <summary>
/// Live AI subtitles: one step (a vendor hears and translates) or two (speech to text, then text
/// translation). A SelfHosted step is reached through its URL, a cloud vendor through its API key.
/// </summary>
public sealed record LiveSubtitleSettings
{
    public LiveSubtitleMode Mode { get; init; }
    public AiVendor OneStep { get; init; }
    public string OneStepUrl { get; init; } = "";
    public string OneStepModel { get; init; } = "";
    public AiVendor Speech { get; init; }
    public string SpeechUrl { get; init; } = "";
    public string SpeechModel { get; init; } = "";
    public AiVendor Translation { get; init; }
    public string TranslationUrl { get; init; } = "";
    public string TranslationModel { get; init; } = "";
    public ImmutableDictionary<AiVendor, string> ApiKeys { get; init; } = ImmutableDictionary<AiVendor, string>.Empty;

    /// <summary>A BCP 47 tag; empty means the device language.</summary>
    public string TargetLanguage { get; init; } = "";
    public SubtitlePriority Priority { get; init; }

    public string KeyOf(AiVendor vendor) => ApiKeys.TryGetValue(vendor, out var key) ? key : "";

    /// <summary>Whether the current mode's pipeline is complete: each step has a vendor that can do it and a way to reach it.</summary>
    public bool IsConfigured => Mode == LiveSubtitleMode.OneStep
        ? OneStep.CanTranslateSpeech() && Reachable(OneStep, OneStepUrl)
        : Speech.CanTranscribe() && Reachable(Speech, SpeechUrl) && Reachable(Translation, TranslationUrl);

    /// <summary>The language to translate into: the chosen one, else the culture's; never blank.</summary>
    public string EffectiveTargetLanguage(CultureInfo culture)
        => !string.IsNullOrWhiteSpace(TargetLanguage) ? TargetLanguage.Trim()
            : culture.Name.Length > 0 ? culture.Name : "en";

    private bool Reachable(AiVendor vendor, string url)
        => vendor == AiVendor.SelfHosted ? !string.IsNullOrWhiteSpace(url) : KeyOf(vendor).Length > 0;

    /// <summary>ApiKeys compare by content, not by reference.</summary>
    public bool Equals(LiveSubtitleSettings? other) => other is not null
        && Mode == other.Mode && OneStep == other.OneStep && OneStepUrl == other.OneStepUrl && OneStepModel == other.OneStepModel
        && Speech == other.Speech && SpeechUrl == other.SpeechUrl && SpeechModel == other.SpeechModel
        && Translation == other.Translation && TranslationUrl == other.TranslationUrl && TranslationModel == other.TranslationModel
        && TargetLanguage == other.TargetLanguage && Priority == other.Priority
        && ApiKeys.Count == other.ApiKeys.Count
        && ApiKeys.All(kv => other.ApiKeys.TryGetValue(kv.Key, out var v) && v == kv.Value);

    public override int GetHashCode() => HashCode.Combine(Mode, OneStep, Speech, Translation, TargetLanguage, Priority);
}
