using OSViewer.Core.Domain;

namespace OSViewer.Ai;

public static class LiveSetupPlans
{
    public const AiVendor Recommended = AiVendor.Gemini;

    /// <summary>
    /// Self-hosted is kept out of the cloud list.
    /// </summary>
    public static IReadOnlyList<AiVendor> CloudVendors { get; } = Enum.GetValues<AiVendor>()
        .Where(v => v is not AiVendor.SelfHosted).ToArray();

    public static IReadOnlyList<AiVendor> CloudSpeechVendors { get; } = CloudVendors
        .Where(AiVendors.CanTranscribe).ToArray();

    public static CloudSetup ForCloud(AiVendor vendor) =>
        AiVendors.CanTranslateSpeech(vendor) ? CloudSetup.OneStep
      : AiVendors.CanTranscribe(vendor) ? CloudSetup.TwoStepSameVendor
      : CloudSetup.NeedsSpeechVendor;

    public static LiveSubtitleSettings Cloud(
        LiveSubtitleSettings draft, AiVendor vendor, AiVendor? speech = null)
    {
        // SelfHosted marks a self-hosted server in these settings, never a cloud vendor, so it is
        // refused here.
        if (vendor is AiVendor.SelfHosted)
            throw new ArgumentException("내 서버는 클라우드 업체가 아니다.", nameof(vendor));
        // One step wins over two. speech is only read when the vendor cannot transcribe and is
        // ignored otherwise. Each branch clears the model so a name from the previous vendor is
        // not carried over.
        return ForCloud(vendor) switch
        {
            CloudSetup.OneStep => draft with { Mode = LiveSubtitleMode.OneStep, OneStep = vendor, OneStepModel = "" },
            CloudSetup.TwoStepSameVendor => draft with
            {
                Mode = LiveSubtitleMode.TwoStep,
                Speech = vendor, SpeechModel = "",
                Translation = vendor, TranslationModel = ""
            },
            _ when speech is AiVendor s && AiVendors.CanTranscribe(s) => draft with
            {
                Mode = LiveSubtitleMode.TwoStep,
                Speech = s, SpeechModel = "",
                Translation = vendor, TranslationModel = ""
            },
            _ => throw new ArgumentException($"{vendor}는 받아쓰기를 맡을 업체가 필요하다.", nameof(speech))
        };
    }

    /// <summary>내 서버 한 번에.</summary>
    public static LiveSubtitleSettings OneStepServer(LiveSubtitleSettings draft, string url, string model) =>
        draft with { Mode = LiveSubtitleMode.OneStep, OneStep = AiVendor.SelfHosted, OneStepUrl = url.Trim(), OneStepModel = model };

    /// <summary>받아쓰기는 클라우드, 번역은 내 서버.</summary>
    public static LiveSubtitleSettings TranslationServer(LiveSubtitleSettings draft, string url, string model) =>
        draft with { Mode = LiveSubtitleMode.TwoStep, Translation = AiVendor.SelfHosted, TranslationUrl = url.Trim(), TranslationModel = model };

    /// <summary>두 단계의 받아쓰기에 내 서버.</summary>
    public static LiveSubtitleSettings SelfHostedSpeech(LiveSubtitleSettings draft, string url) =>
        draft with { Speech = AiVendor.SelfHosted, SpeechUrl = url.Trim(), SpeechModel = "" };

    /// <summary>받아쓰기를 내 서버 대신 클라우드로.</summary>
    public static LiveSubtitleSettings CloudSpeech(LiveSubtitleSettings draft, AiVendor vendor)
    {
        if (vendor is AiVendor.SelfHosted || !AiVendors.CanTranscribe(vendor))
            throw new ArgumentException($"{vendor}는 받아쓰기를 맡을 수 없다.", nameof(vendor));
        return draft with { Speech = vendor, SpeechModel = "" };
    }

    /// <summary>
    /// Distinct lists a vendor used for both steps only once, and SelfHosted needs no key.
    /// Example: Speech and Translation both Gemini with no key gives [Gemini].
    /// </summary>
    public static IReadOnlyList<AiVendor> MissingKeys(LiveSubtitleSettings draft) =>
        (draft.Mode == LiveSubtitleMode.OneStep ? [draft.OneStep] : new[] { draft.Speech, draft.Translation })
        .Distinct().Where(v => v != AiVendor.SelfHosted && draft.KeyOf(v).Length == 0).ToList();
}
