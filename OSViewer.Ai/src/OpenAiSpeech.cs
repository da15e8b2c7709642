/*
 * Builds a multipart upload of the WAV with model, response format and optional language, posts it
 * to the base URL's audio/transcriptions path, and turns the JSON reply into a Transcript of
 * trimmed text, timed segments and a language code.
 */
using System.Net.Http;
using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>Speech to text through an OpenAI-style audio/transcriptions endpoint.</summary>
internal sealed class OpenAiSpeech(HttpClient http, string @base, string apiKey, string model, bool verbose)
    : ISpeechRecognizer
{
    public async Task<Transcript> TranscribeAsync(byte[] wav, string? language,
        CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        AiHttp.AddField(form, "model", model);
        // Only verbose_json asks the endpoint for timed segments and the detected language; with
        // plain json the reply normally carries just the text.
        AiHttp.AddField(form, "response_format", verbose ? "verbose_json" : "json");
        if (language is not null) AiHttp.AddField(form, "language", language);
        AiHttp.AddWav(form, "file", wav);

        using var request = AiHttp.BearerIfAny(new HttpRequestMessage(HttpMethod.Post,
            @base + "/audio/transcriptions") { Content = form }, apiKey);
        var json = Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false));

        var segments = new List<TranscriptSegment>();
        if (Json.Arr(json, "segments") is { } parts)
            foreach (var part in parts.OfType<System.Text.Json.Nodes.JsonObject>())
            {
                var text = Json.Str(part, "text").Trim();
                // Segments whose text is blank after trimming are dropped, so no empty timed
                // entries reach the transcript.
                if (text.Length > 0)
                    segments.Add(new TranscriptSegment(
                        Speech.Ms(Json.Dbl(part, "start")), Speech.Ms(Json.Dbl(part, "end")), text));
            }

        return new Transcript(Json.Str(json, "text").Trim(), segments,
            Speech.LanguageCode(Json.Str(json, "language")));
    }
}
