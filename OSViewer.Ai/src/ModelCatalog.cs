using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OSViewer.Ai;

/// <summary>
/// The model ids a vendor's account can use, newest first, filtered to those that suit the job.
/// Models for other jobs (realtime, images, embeddings) are left out.
/// </summary>
public sealed class ModelCatalog
{
    private readonly HttpClient http;
    private readonly string openAiBase;
    private readonly string grokBase;
    private readonly string geminiBase;
    private readonly string claudeUrl;

    public ModelCatalog(HttpClient http)
        : this(http,
            "https://api.openai.com/v1", "https://api.x.ai/v1", "https://generativelanguage.googleapis.com/v1beta",
            "https://api.anthropic.com/v1/models")
    {
    }

    /// <summary>
    /// The endpoints are parameters so they can be replaced; the public constructor passes each
    /// vendor's own.
    /// </summary>
    internal ModelCatalog(HttpClient http,
        string openAiBase, string grokBase, string geminiBase, string claudeUrl)
    {
        this.http = http;
        this.openAiBase = openAiBase;
        this.grokBase = grokBase;
        this.geminiBase = geminiBase;
        this.claudeUrl = claudeUrl;
    }

    public async Task<IReadOnlyList<string>> ModelsAsync(OSViewer.Core.Domain.AiVendor vendor,
        string serverUrl, string apiKey, ModelUse use, CancellationToken ct = default)
    {
        var models = vendor switch
        {
            OSViewer.Core.Domain.AiVendor.SelfHosted =>
                await OpenAiStyleAsync(AiClientFactory.ApiBase(serverUrl), apiKey, ct).ConfigureAwait(false),
            OSViewer.Core.Domain.AiVendor.OpenAi =>
                await OpenAiStyleAsync(openAiBase, apiKey, ct).ConfigureAwait(false),
            OSViewer.Core.Domain.AiVendor.Grok =>
                await OpenAiStyleAsync(grokBase, apiKey, ct).ConfigureAwait(false),
            OSViewer.Core.Domain.AiVendor.Gemini =>
                await GeminiAsync(apiKey, ct).ConfigureAwait(false),
            OSViewer.Core.Domain.AiVendor.Claude =>
                await ClaudeAsync(apiKey, ct).ConfigureAwait(false),
            _ => [],
        };

        // A self-hosted server's list is kept whole; every other vendor's list is filtered by name for the job.
        var kept = vendor == OSViewer.Core.Domain.AiVendor.SelfHosted ? models : models.Where(m => Fits(vendor, m.Id, use));
        // Creation rank comes first, then release number, then the id in ordinal order, so equal
        // ranks still sort the same way every time. Gemini reports no creation time (all 0), so
        // its order rests on the release number: "gemini-2.5-flash" comes before
        // "gemini-2.0-flash". Distinct runs after sorting and keeps the best-ranked copy of a
        // repeated id.
        return kept
            .OrderByDescending(m => m.Created)
            .ThenByDescending(m => VersionOf(m.Id))
            .ThenBy(m => m.Id, StringComparer.Ordinal)
            .Select(m => m.Id)
            .Distinct()
            .ToList();
    }

    private async Task<List<Listed>> OpenAiStyleAsync(string @base, string apiKey, CancellationToken ct)
    {
        using var request = AiHttp.Get(@base + "/models");
        // An empty key sends no Authorization header.
        if (apiKey.Length > 0) AiHttp.Header(request, "Authorization", "Bearer " + apiKey);
        var data = Json.Arr(Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false)), "data");
        // A reply without "data" gives an empty list, and entries without an id are dropped.
        return data?.OfType<JsonObject>()
            .Select(m => new Listed(Json.Str(m, "id"), Json.Lng(m, "created")))
            .Where(m => m.Id.Length > 0).ToList() ?? [];
    }

    private async Task<List<Listed>> GeminiAsync(string apiKey, CancellationToken ct)
    {
        // Asks for one large page. Only models that accept generateContent can take audio with a
        // prompt, and the "models/" prefix on each name is removed.
        using var request = AiHttp.Header(AiHttp.Get(geminiBase + "/models?pageSize=1000"), "x-goog-api-key", apiKey);
        var models = Json.Arr(Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false)), "models");
        return models?.OfType<JsonObject>()
            .Where(m => (Json.Arr(m, "supportedGenerationMethods") ?? [])
                .Any(x => Json.AsString(x) == "generateContent"))
            .Select(m => new Listed(RemovePrefix(Json.Str(m, "name"), "models/"), 0L))
            .ToList() ?? [];
    }

    private async Task<List<Listed>> ClaudeAsync(string apiKey, CancellationToken ct)
    {
        // One large page, so the whole listing arrives in one request.
        using var request = AiHttp.Header(AiHttp.Header(
            AiHttp.Get(claudeUrl + "?limit=1000"), "x-api-key", apiKey), "anthropic-version", ClaudeTranslator.ApiVersion);
        var data = Json.Arr(Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false)), "data");
        if (data is null) return [];

        // The listing's order becomes the rank, the first entry ranking highest.
        var models = new List<Listed>();
        for (var i = 0; i < data.Count; i++)
        {
            var id = Json.Str(data[i], "id");
            // The rank counts down from the listing's length: with 3 entries the ranks are 3, 2
            // and 1.
            if (id.Length > 0) models.Add(new Listed(id, data.Count - i));
        }
        return models;
    }

    // Names for other jobs: embeddings, images, video, realtime, moderation, speech output.
    private static readonly string[] NotChat =
        ["embed", "tts", "image", "imagine", "imagen", "veo", "dall-e", "sora",
        "moderation", "realtime", "live", "search", "computer-use", "robotics",
        "babbage", "davinci"];

    // A reasoning model is "o" followed by a digit, so "omni" does not qualify by accident.
    private static readonly Regex OpenAiReasoningName = new(@"^o\d", RegexOptions.CultureInvariant);

    /// <summary>Whether a model can do the job, judged from its name.</summary>
    private static bool Fits(OSViewer.Core.Domain.AiVendor vendor, string id, ModelUse use)
    {
        // Matching ignores case.
        var lower = id.ToLowerInvariant();
        // This exclusion applies to every vendor and every use. For example, "gpt-4o-mini-tts" is
        // never offered, even for one step.
        if (NotChat.Any(lower.Contains)) return false;
        var transcribes = lower.Contains("transcribe") || lower.Contains("whisper");

        // OpenAI: Speech needs "transcribe" or "whisper" in the name, and OneStep needs "audio".
        // Other uses need "gpt-" or "o" plus a digit, and neither a transcription nor an audio
        // model. Gemini needs the "gemini" prefix. Other vendors keep everything except
        // transcription models.
        return vendor switch
        {
            OSViewer.Core.Domain.AiVendor.OpenAi => use switch
            {
                ModelUse.Speech => transcribes,
                ModelUse.OneStep => lower.Contains("audio"),
                _ => !transcribes && !lower.Contains("audio")
                && (lower.StartsWith("gpt-", StringComparison.Ordinal) || OpenAiReasoningName.IsMatch(lower)),
            },
            OSViewer.Core.Domain.AiVendor.Gemini => lower.StartsWith("gemini", StringComparison.Ordinal),
            _ => !transcribes,
        };
    }

    /// <summary>
    /// Takes the first number with at most one decimal part, read as a double. "grok-4.20" gives
    /// 4.2, so it ties with "grok-4.2". "claude-sonnet-4-5" gives 4, because the hyphen ends the
    /// match.
    /// </summary>
    private static readonly Regex Version = new(@"\d+(\.\d+)?", RegexOptions.CultureInvariant);

    /// <summary>The release number in a name such as "grok-4.20" or "claude-sonnet-4-5"; 0 when there is none.</summary>
    private static double VersionOf(string id) =>
        Version.Match(id) is { Success: true } match
        && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number : 0;

    private static string RemovePrefix(string s, string prefix) =>
        s.StartsWith(prefix, StringComparison.Ordinal) ? s[prefix.Length..] : s;

    /// <summary>One model a vendor lists, with its rank by creation where the account reports one.</summary>
    private sealed record Listed(string Id, long Created);
}
