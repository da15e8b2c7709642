/*
 * Transcribes a WAV clip through an xAI speech-to-text endpoint into a Transcript. The clip and an
 * optional language go up as a multipart form with a bearer key. Word times come back in seconds,
 * are rounded to milliseconds by Speech.Ms, and the words are grouped into sentence segments by
 * Speech.SentencesOf.
 */
using System.Text.Json.Nodes;
using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>
/// Grok's Speech-to-Text, which runs on the same xAI key. It returns
/// words with exact times - no attention-derived alignment needed.
/// </summary>
internal sealed class GrokSpeech : ISpeechRecognizer
{
    private readonly HttpClient http;
    private readonly string apiKey;
    private readonly string @base;

    public GrokSpeech(HttpClient http, string apiKey, string @base = "https://api.x.ai/v1")
    {
        this.http = http;
        this.apiKey = apiKey;
        this.@base = @base;
    }

    public async Task<Transcript> TranscribeAsync(byte[] wav, string? language, CancellationToken ct)
    {
        var form = new MultipartFormDataContent();
        if (language is not null) AiHttp.AddField(form, "language", language);
        AiHttp.AddWav(form, "file", wav);

        using var request = AiHttp.Header(
            new HttpRequestMessage(HttpMethod.Post, @base + "/stt") { Content = form },
            "Authorization", "Bearer " + apiKey);
        var json = Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false));

        var words = new List<TranscriptSegment>();
        // Entries that are not objects are skipped, and a reply without a words array yields no
        // segments.
        if (Json.Arr(json, "words") is { } arr)
            foreach (var w in arr.OfType<JsonObject>())
                words.Add(new TranscriptSegment(
                    Speech.Ms(Json.Dbl(w, "start")),
                    Speech.Ms(Json.Dbl(w, "end")),
                    Json.Str(w, "text")));

        // The language is kept only as a two-letter code, so "EN " becomes "en" and "eng" becomes
        // null.
        return new Transcript(
            Json.Str(json, "text").Trim(), Speech.SentencesOf(words),
            Speech.LanguageCode(Json.Str(json, "language")));
    }
}
