using System.Net.Http;
using System.Text;
using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>
/// Sends the chunk to a Gemini model as audio with a prompt asking for a verbatim transcript.
/// Without segments.
/// </summary>
internal sealed class GeminiSpeech(HttpClient http, string apiKey, string model,
    string @base = "https://generativelanguage.googleapis.com/v1beta") : ISpeechRecognizer
{
    public async Task<Transcript> TranscribeAsync(byte[] wav, string? language,
        CancellationToken ct = default)
    {
        var prompt = new StringBuilder(
            "Transcribe the speech in this audio verbatim, in the language it is spoken. ");
        // The language is given only as a hint, so speech in another language is still transcribed
        // as spoken.
        if (language is not null) prompt.Append($"The language is probably '{language}'. ");
        // Asks for empty output on silence, so a chunk without speech yields an empty transcript.
        prompt.Append("Output only the transcript. If there is no speech, output nothing.");

        var text = await Gemini.WithAudioAsync(http, @base, apiKey, model,
            wav, null, prompt.ToString(), ct).ConfigureAwait(false);
        // The reply is plain text only, so the transcript carries no segments and no language.
        return new Transcript(text.Trim(), [], null);
    }
}
