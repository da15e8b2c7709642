namespace OSViewer.Core.Domain;

/// <summary>What each vendor's clients can do, and the model used when none is chosen.</summary>
public static class AiVendors
{
    /// <summary>Has a speech-to-text client (two-step speech).</summary>
    public static bool CanTranscribe(this AiVendor vendor)
        => vendor is AiVendor.SelfHosted or AiVendor.OpenAi or AiVendor.Gemini or AiVendor.Grok;

    /// <summary>Hears the audio and translates it in one request (one step).</summary>
    public static bool CanTranslateSpeech(this AiVendor vendor)
        => vendor is AiVendor.SelfHosted or AiVendor.OpenAi or AiVendor.Gemini;

    public static string DefaultOneStepModel(this AiVendor vendor) => vendor switch
    {
        AiVendor.OpenAi => "gpt-4o-audio-preview",
        AiVendor.Gemini => "gemini-2.5-flash",
        _ => "",
    };

    public static string DefaultSpeechModel(this AiVendor vendor) => vendor switch
    {
        AiVendor.OpenAi => "gpt-4o-transcribe",
        AiVendor.Gemini => "gemini-2.5-flash",
        _ => "",
    };

    public static string DefaultTranslationModel(this AiVendor vendor) => vendor switch
    {
        AiVendor.OpenAi => "gpt-4.1-mini",
        AiVendor.Claude => "claude-haiku-5",
        AiVendor.Gemini => "gemini-2.5-flash",
        AiVendor.Grok => "grok-4-fast",
        _ => "",
    };
}
