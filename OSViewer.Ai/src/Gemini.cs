/*
 * Sends one WAV clip and a text prompt to a Gemini generateContent endpoint and returns the reply
 * text. The request carries the audio inline as base64 next to the prompt, adds the system
 * instruction only when one is given, and passes the key in a header. The reply is read as the
 * first candidate's content parts, whose text values are joined in order.
 */
using System.Text.Json.Nodes;

namespace OSViewer.Ai;

internal static class Gemini
{
    /// <summary>
    /// One audio clip in, the whole answer back. Callers put the clip's
    /// instruction in <paramref name="prompt"/>; the reply is the first
    /// candidate's text parts joined.
    /// </summary>
    public static async Task<string> WithAudioAsync(
        HttpClient http, string @base, string apiKey, string model, byte[] wav,
        string? system, string prompt, CancellationToken ct)
    {
        // Base64 grows the clip by a third, so a 30,000-byte WAV becomes 40,000 characters in the
        // body.
        var payload = new JsonObject
        {
            ["contents"] = new JsonArray(new JsonObject
            {
                ["parts"] = new JsonArray(
                    new JsonObject
                    {
                        ["inline_data"] = new JsonObject
                        {
                            ["mime_type"] = "audio/wav",
                            ["data"] = Convert.ToBase64String(wav),
                        },
                    },
                    new JsonObject { ["text"] = prompt }),
            }),
            ["generationConfig"] = new JsonObject { ["temperature"] = 0 },
        };
        if (system is not null)
            payload["system_instruction"] = new JsonObject
            {
                ["parts"] = new JsonArray(new JsonObject { ["text"] = system }),
            };

        using var request = AiHttp.Header(
            AiHttp.Post(@base + "/models/" + model + ":generateContent", payload),
            "x-goog-api-key", apiKey);
        var json = Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false));
        var parts = Json.Arr(Json.Obj(
            Json.ObjAt(Json.Arr(json, "candidates"), 0), "content"), "parts");
        // A reply with no parts array gives an empty string rather than an error.
        return parts is null
            ? ""
            : string.Concat(parts.Select(p => Json.Str(p, "text")));
    }
}
