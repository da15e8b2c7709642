using System.Text.Json;
using System.Text.Json.Nodes;
using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>
/// Anything that speaks OpenAI's chat-completions API - ramalama, LM Studio,
/// vLLM, llama.cpp - can serve as the translator. It hears the clip itself,
/// like Gemini does; no recognizer is needed. Which instruction it follows
/// is decided by <see cref="TranslationPrompt.SpeechSystem"/>, not here.
/// </summary>
/// <param name="selfHosted">
/// Send the options only the local backends read - they reject unknown
/// fields, and would answer the cloud with "unknown variant".
/// </param>
internal sealed class ChatSpeechTranslator : ISpeechTranslator
{
    private readonly HttpClient http;
    private readonly string @base;
    private readonly string apiKey;
    private readonly string model;
    private readonly bool selfHosted;

    public ChatSpeechTranslator(
        HttpClient http, string @base, string apiKey, string model, bool selfHosted)
    {
        this.http = http;
        this.@base = @base;
        this.apiKey = apiKey;
        this.model = model;
        this.selfHosted = selfHosted;
    }

    public async Task<string> TranslateAsync(
        byte[] wav, IReadOnlyList<string> previous, string targetLanguage, CancellationToken ct)
    {
        // The audio goes before the instruction text in the user message.
        var audio = new JsonObject
        {
            ["type"] = "input_audio",
            ["input_audio"] = new JsonObject
            {
                ["data"] = Convert.ToBase64String(wav),
                ["format"] = "wav",
            },
        };
        var text = new JsonObject
        {
            ["type"] = "text",
            ["text"] = TranslationPrompt.SpeechUser(previous),
        };

        var payload = new JsonObject
        {
            ["model"] = model,
            ["messages"] = new JsonArray(
                new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = TranslationPrompt.SpeechSystem(targetLanguage),
                },
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray(audio, text),
                }),
        };
        // Both the 0.2 temperature and the MaxTokens cap apply only to local backends; the cloud
        // gets neither.
        if (selfHosted)
        {
            payload["temperature"] = 0.2;
            payload["max_tokens"] = TranslationPrompt.MaxTokens;
            // Passed to the model's chat template to skip thinking; Clean still strips any think
            // block that appears.
            payload["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false };
        }
        else
        {
            // This endpoint answers both words and audio; ask for words.
            // A local one answers audio too and does not know the field.
            payload["modalities"] = new JsonArray("text");
        }

        using var request = AiHttp.BearerIfAny(AiHttp.Post(@base + "/chat/completions", payload), apiKey);
        var json = Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false));
        // A reply with no message throws, so the caller sees a failure rather than a blank
        // subtitle.
        var raw = Json.Str(
            Json.Obj(Json.ObjAt(Json.Arr(json, "choices")!, 0), "message")
            ?? throw new IOException("번역 응답에 내용이 없다"),
            "content");
        return TranslationPrompt.Clean(raw);
    }
}

/// <summary>Sends the clip's audio to Gemini; the translation comes back.</summary>
internal sealed class GeminiSpeechTranslator : ISpeechTranslator
{
    private readonly HttpClient http;
    private readonly string apiKey;
    private readonly string model;
    private readonly string @base;

    public GeminiSpeechTranslator(
        HttpClient http, string apiKey, string model,
        string @base = "https://generativelanguage.googleapis.com/v1beta")
    {
        this.http = http;
        this.apiKey = apiKey;
        this.model = model;
        this.@base = @base;
    }

    public async Task<string> TranslateAsync(
        byte[] wav, IReadOnlyList<string> previous, string targetLanguage, CancellationToken ct)
    {
        // Previous subtitles go in as the prompt and the subtitling instruction as the system
        // text.
        var raw = await Gemini.WithAudioAsync(
            http, @base, apiKey, model, wav,
            TranslationPrompt.SpeechSystem(targetLanguage),
            TranslationPrompt.SpeechUser(previous), ct).ConfigureAwait(false);
        return TranslationPrompt.Clean(raw);
    }
}

/// <summary>
/// Anything that speaks OpenAI's chat-completions API - LM Studio, vLLM,
/// llama.cpp, or a real OpenAI key.
/// </summary>
/// <param name="selfHosted">
/// Send the options only the local backends read. They reject unknown
/// fields, and OpenAI rejects the ones they read.
/// </param>
internal sealed class ChatTranslator : ISubtitleTranslator
{
    private readonly HttpClient http;
    private readonly string @base;
    private readonly string apiKey;
    private readonly string model;
    private readonly bool selfHosted;
    private readonly bool openAi;

    public ChatTranslator(
        HttpClient http, string @base, string apiKey, string model,
        bool selfHosted, bool openAi = false)
    {
        this.http = http;
        this.@base = @base;
        this.apiKey = apiKey;
        this.model = model;
        this.selfHosted = selfHosted;
        this.openAi = openAi;
    }

    public async Task<string> TranslateAsync(
        string text, IReadOnlyList<PriorLine> previous, string targetLanguage, CancellationToken ct)
    {
        var payload = new JsonObject
        {
            ["model"] = model,
            ["messages"] = new JsonArray(
                new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = TranslationPrompt.System(targetLanguage),
                },
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = TranslationPrompt.User(text, previous),
                }),
        };
        if (selfHosted)
        {
            payload["temperature"] = 0.2;
            payload["max_tokens"] = TranslationPrompt.MaxTokens;
            payload["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false };
        }

        // This is independent of selfHosted: only an OpenAI key with a reasoning model gets the
        // field.
        if (openAi && OpenAiReasoning.Matches(model))
            payload["reasoning_effort"] = "none";

        using var request = AiHttp.BearerIfAny(AiHttp.Post(@base + "/chat/completions", payload), apiKey);
        var json = Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false));
        var raw = Json.Str(
            Json.Obj(Json.ObjAt(Json.Arr(json, "choices")!, 0), "message")
            ?? throw new IOException("번역 응답에 내용이 없다"),
            "content");
        return TranslationPrompt.Clean(raw);
    }
}

internal static class OpenAiReasoning
{
    /// <summary>
    /// gpt-5 onward reasons before it answers, which for a short subtitle
    /// costs far more time than the answer itself. Older models reject the
    /// field entirely, so it is sent only where this matches.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Generation =
        new(@"^gpt-(\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>The o-series reasons by default, whatever the generation.</summary>
    private static readonly System.Text.RegularExpressions.Regex OSeries =
        new(@"^o\d", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Lowercased first: "GPT-5-mini" gives 5 and matches, "gpt-4o" gives 4 and does not, and "o3"
    /// matches as o-series.
    /// </summary>
    public static bool Matches(string model)
    {
        var m = model.ToLowerInvariant();
        var generation = Generation.Match(m);
        return (generation.Success
            && int.TryParse(generation.Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
            && n >= 5) || OSeries.IsMatch(m);
    }
}

/// <summary>Anthropic's own API, which is neither OpenAI-shaped nor Gemini-shaped.</summary>
internal sealed class ClaudeTranslator : ISubtitleTranslator
{
    private readonly HttpClient http;
    private readonly string apiKey;
    private readonly string model;
    private readonly string url;

    public const string MessagesUrl = "https://api.anthropic.com/v1/messages";
    public const string ApiVersion = "2026-10-21";

    public ClaudeTranslator(
        HttpClient http, string apiKey, string model, string url = MessagesUrl)
    {
        this.http = http;
        this.apiKey = apiKey;
        this.model = model;
        this.url = url;
    }

    /// <summary>Models that are sent effort "low".</summary>
    private static readonly string[] FifthGeneration =
        ["claude-opus-5", "claude-sonnet-5", "claude-haiku-5", "claude-fable-5"];

    /// <summary>Models that may be answered from the server-side fallback.</summary>
    private static readonly string[] FallbackModels =
        ["claude-opus-5", "claude-sonnet-5-5", "claude-fable-5"];

    /// <summary>
    /// Fifth-generation models get the cheapest effort setting, and Haiku 5
    /// has its thinking turned off, so a line is translated before it is gone.
    /// </summary>
    public async Task<string> TranslateAsync(
        string text, IReadOnlyList<PriorLine> previous, string targetLanguage, CancellationToken ct)
    {
        var payload = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = 1024,
            ["system"] = TranslationPrompt.System(targetLanguage),
            ["messages"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["content"] = TranslationPrompt.User(text, previous),
            }),
        };

        // Prefixes are compared ordinally and case-sensitively, so "claude-sonnet-5-5" also gets
        // low effort.
        if (FifthGeneration.Any(p => model.StartsWith(p, StringComparison.Ordinal)))
            payload["output_config"] = new JsonObject { ["effort"] = "low" };

        if (model.StartsWith("claude-haiku-5", StringComparison.Ordinal))
            payload["thinking"] = new JsonObject { ["type"] = "disabled" };

        // An overloaded or failing primary is answered from the fallback.
        var canFallBack = FallbackModels.Any(p => model.StartsWith(p, StringComparison.Ordinal));
        // The beta header below depends on the same check; the field and the header must stay in
        // step.
        if (canFallBack)
            payload["fallbacks"] = "default";

        using var request = AiHttp.Header(
            AiHttp.Header(AiHttp.Post(url, payload), "x-api-key", apiKey),
            "anthropic-version", ApiVersion);
        if (canFallBack)
            AiHttp.Header(request, "anthropic-beta", "server-side-fallback-2026-07-01");
        var json = Json.Parse(await AiHttp.FetchAsync(http, request, ct).ConfigureAwait(false));
        // A refusal throws rather than putting the refusal text on screen.
        if (Json.Str(json, "stop_reason") == "refusal")
            throw new IOException("Claude가 번역을 거절했다");
        var content = Json.Arr(json, "content")
            ?? throw new IOException("번역 응답에 내용이 없다");
        // Only text blocks are kept, in order and joined, so thinking or other blocks never reach
        // the subtitle.
        var raw = string.Concat(
            content.OfType<JsonObject>()
                .Where(b => Json.Str(b, "type") == "text")
                .Select(b => Json.Str(b, "text")));
        return TranslationPrompt.Clean(raw);
    }
}

/// <summary>
/// Chat, Gemini and Claude translators all share these prompts and the same Clean, so replies are
/// trimmed alike.
/// </summary>
internal static class TranslationPrompt
{
    /// <summary>
    /// Enough for any two lines on screen. It is also the hallucination cap:
    /// a repetition loop has to be stopped somewhere, and a subtitle that
    /// long is already unreadable.
    /// </summary>
    public const int MaxTokens = 200;

    /// <summary>
    /// Reasoning models emit <c>&lt;think&gt;</c> ahead of the answer even when
    /// asked not to.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Think = new(
        "<think>.*?</think>",
        global::System.Text.RegularExpressions.RegexOptions.Singleline | global::System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string System(string targetLanguage)
    {
        // An unrecognised tag goes into the prompt as it is.
        var lang = LanguageName(targetLanguage);
        return
            $"You translate film and TV dialogue into {lang} for on-screen subtitles. " +
            "Reply with only the translated line: no quotes, notes, romanization or explanations. " +
            "Keep it short and natural, as a professional subtitler would. " +
            $"If the line is already in {lang}, return it unchanged. " +
            "If it is only noise or a speech-recognition artifact with no meaning, reply with nothing.";
    }

    public static string User(string text, IReadOnlyList<PriorLine> previous)
    {
        var sb = new System.Text.StringBuilder();
        // The context header is written only when there are earlier lines.
        if (previous.Count > 0)
        {
            sb.Append("Earlier lines with the translations already shown on screen, for context only " +
                      "(do not translate them again). Keep names, terms of address and tone consistent with these translations:\n");
            foreach (var p in previous)
                sb.Append(OneLine(p.Original)).Append(" → ").Append(OneLine(p.Translation)).Append('\n');
            sb.Append('\n');
        }
        // The line to translate is last and is not flattened, so its own line breaks reach the
        // model.
        sb.Append("Translate this line:\n").Append(text);
        return sb.ToString();
    }

    /// <summary>
    /// An instruction for a model that hears the clip, not one that reads text.
    /// It is asked to transcribe and translate in one answer.
    /// </summary>
    public static string SpeechSystem(string targetLanguage)
    {
        var lang = LanguageName(targetLanguage);
        return
            "You are a professional subtitler. You will hear a short clip of film or TV audio. " +
            $"Write the spoken dialogue as a {lang} subtitle: translate it if it is in another language, " +
            $"or write it down as spoken if it is already in {lang}. " +
            "Reply with only the subtitle text: no quotes, speaker names, notes or descriptions of sounds. " +
            "Keep it short and natural. If there is no speech (only music, noise or silence), reply with nothing.";
    }

    public static string SpeechUser(IReadOnlyList<string> previous)
    {
        var sb = new System.Text.StringBuilder();
        if (previous.Count > 0)
        {
            sb.Append("Previous subtitles, for context only:\n");
            foreach (var line in previous) sb.Append(line).Append('\n');
            sb.Append('\n');
        }
        // No clip text follows, since the model hears the audio; this ends on the cue for the
        // answer.
        sb.Append("Subtitle for this clip:");
        return sb.ToString();
    }

    /// <summary>Flatten a line so the "→" pairing stays one line each.</summary>
    private static string OneLine(string text)
        => text.ReplaceLineEndings(" ").Trim();

    public static string Clean(string content)
    {
        // Singleline lets a think block span lines; the lazy match removes each block separately
        // and keeps text between them.
        var s = Think.Replace(content, "").Trim();
        // Only one pair of quotes is removed, and only when both ends have one; a lone quote mark
        // is left.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        return s.Trim();
    }

    internal static string LanguageName(string tag)
    {
        try
        {
            // For example "ko" gives "Korean"; a tag with no usable name falls back to the tag
            // itself.
            var n = global::System.Globalization.CultureInfo.GetCultureInfo(tag).EnglishName;
            return string.IsNullOrWhiteSpace(n) || n.StartsWith("Unknown", StringComparison.Ordinal) || tag.Length == 0
                ? tag
                : n;
        }
        catch (System.Globalization.CultureNotFoundException) { return tag; }
    }
}
