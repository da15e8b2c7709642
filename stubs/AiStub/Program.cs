// Stands in for OpenAI, Gemini, Claude, Grok and a self-hosted OpenAI-style server, answering only what OSViewer.Ai sends, from the request.
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);
// A cloud vendor's request arrives with the vendor's host as the first path segment
// (http://127.0.0.1:5055/api.openai.com/v1/...); a self-hosted one without it.
app.Map("/{**path}", async (HttpRequest req, string? path) =>
{
    var parts = (path ?? "").Split('/', 2);
    var vendor = parts[0].Contains('.') ? parts[0] : "";
    var rest = "/" + (vendor.Length > 0 && parts.Length > 1 ? parts[1] : path);
    var key = req.Headers.Authorization.ToString() is { Length: > 7 } a ? a[7..]
        : req.Headers["x-goog-api-key"].ToString() is { Length: > 0 } g ? g : req.Headers["x-api-key"].ToString();
    if (key == "bad-key") return Results.Json(Error("invalid api key"), statusCode: 401);
    if (key == "rate-limited") return Results.Json(Error("too many requests"), statusCode: 429);

    if (HttpMethods.IsGet(req.Method) && rest.EndsWith("/models"))
    {
        int Limit(string name) => int.TryParse(req.Query[name], out var n) ? n : 20;
        if (vendor.Contains("googleapis"))
            return Results.Json(new JsonObject
            {
                ["models"] = new JsonArray(Gemini.Take(Limit("pageSize")).Select(m => (JsonNode)new JsonObject
                {
                    ["name"] = "models/" + m.Id,
                    ["supportedGenerationMethods"] = new JsonArray(m.Method),
                }).ToArray()),
            });
        var listed = vendor.Contains("anthropic")
            ? Claude.Take(Limit("limit")).Select(id => new JsonObject { ["id"] = id })
            : (vendor.Contains("x.ai") ? Grok : vendor.Length > 0 ? OpenAi : SelfHosted)
                .Select(m => new JsonObject { ["id"] = m.Id, ["created"] = m.Created });
        return Results.Json(new JsonObject { ["data"] = new JsonArray(listed.ToArray<JsonNode>()) });
    }
    if (!HttpMethods.IsPost(req.Method)) return Results.NotFound();

    // Speech to text: OpenAI-style transcriptions and Grok's stt, both multipart with a WAV file.
    if (rest.EndsWith("/audio/transcriptions") || rest.EndsWith("/stt"))
    {
        var form = await req.ReadFormAsync();
        using var file = new MemoryStream();
        await form.Files["file"]!.CopyToAsync(file);
        var words = Words(file.ToArray());
        var reply = new JsonObject { ["text"] = string.Join(" ", words.Select(w => w.Text)), ["language"] = "en" };
        var timed = new JsonArray(words.Select(w => (JsonNode)new JsonObject { ["start"] = w.Start, ["end"] = w.End, ["text"] = w.Text }).ToArray());
        if (rest.EndsWith("/stt")) reply["words"] = timed;
        else if (form["response_format"] == "verbose_json") reply["segments"] = timed;
        return Results.Json(reply);
    }

    var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
    if (rest.EndsWith(":generateContent"))
    {
        var inParts = body["contents"]![0]!["parts"]!.AsArray();
        var audio = inParts.Select(p => p?["inline_data"]?["data"]?.GetValue<string>()).First(d => d is not null)!;
        var system = body["system_instruction"]?["parts"]?[0]?["text"]?.GetValue<string>();
        var heard = Transcript(Convert.FromBase64String(audio));
        var text = system is null ? heard : Translate(system, heard);
        return Results.Json(new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = text }) },
            }),
        });
    }

    var messages = body["messages"]!.AsArray();
    var sys = body["system"]?.GetValue<string>()
        ?? messages.FirstOrDefault(m => (string?)m?["role"] == "system")?["content"]?.GetValue<string>() ?? "";
    var user = messages.Last(m => (string?)m?["role"] == "user")!["content"]!;
    // A user message with audio is heard; a text one has its line after "Translate this line:".
    var line = user is JsonArray content
        ? Transcript(Convert.FromBase64String(content.Select(c => c?["input_audio"]?["data"]?.GetValue<string>()).First(d => d is not null)!))
        : Regex.Match(user.GetValue<string>(), @"Translate this line:\n(.*)\z", RegexOptions.Singleline).Groups[1].Value;
    var answer = Translate(sys, line);
    if (rest.EndsWith("/messages"))
        return Results.Json(new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = answer }),
            ["stop_reason"] = "end_turn",
        });
    if (rest.EndsWith("/chat/completions"))
        return Results.Json(new JsonObject
        {
            ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = answer } }),
        });
    return Results.NotFound();
});
app.Run();

static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["message"] = message } };

// The "translation": the target language the prompt names, then the line upper-cased.
static string Translate(string system, string text)
{
    var lang = Regex.Match(system, @"into (.+?) for on-screen|as a (.+?) subtitle");
    var name = lang.Groups[1].Success ? lang.Groups[1].Value : lang.Groups[2].Value;
    return text.Length == 0 ? "" : $"[{name}] {text.ToUpperInvariant()}";
}

static string Transcript(byte[] wav) => string.Join(" ", Words(wav).Select(w => w.Text));

// One word per voiced span of the WAV (20 ms frames above -40 dBFS), named after the span's pitch
// from its zero crossings, with the span's times in seconds.
static List<(string Text, double Start, double End)> Words(byte[] wav)
{
    int rate = 16000, at = 12;
    short[] samples = [];
    while (at + 8 <= wav.Length)
    {
        var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
        var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4));
        if (id == "fmt ") rate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 12));
        if (id == "data")
        {
            samples = new short[Math.Min(size, wav.Length - at - 8) / 2];
            for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(at + 8 + i * 2));
        }
        at += 8 + size + (size & 1);
    }
    var frame = rate / 50;
    var words = new List<(string, double, double)>();
    var start = -1;
    for (var f = 0; f * frame <= samples.Length; f++)
    {
        var voiced = (f + 1) * frame <= samples.Length
            && Math.Sqrt(samples.AsSpan(f * frame, frame).ToArray().Average(s => (double)s * s)) / 32767 > 0.01;
        if (voiced && start < 0) start = f * frame;
        if (voiced || start < 0) continue;
        var end = f * frame;
        var crossings = 0;
        for (var i = start + 1; i < end; i++) if ((samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
        var hz = (int)Math.Round(crossings / 2.0 / ((end - start) / (double)rate) / 10) * 10;
        words.Add(($"tone{hz}.", start / (double)rate, end / (double)rate));
        start = -1;
    }
    return words;
}

partial class Program
{
    static readonly (string Id, long Created)[] OpenAi =
        [("gpt-5-mini", 1754000000), ("gpt-4o-audio-preview", 1727000000), ("gpt-4o-transcribe", 1742000000),
         ("whisper-1", 1677000000), ("gpt-4o-mini-tts", 1742000001), ("text-embedding-3-small", 1705000000)];
    static readonly (string Id, long Created)[] Grok = [("grok-4", 1752000000), ("grok-3-mini", 1744000000), ("grok-2-image", 1736000000)];
    static readonly (string Id, long Created)[] SelfHosted = [("qwen2.5-omni-7b", 0), ("whisper-large-v3", 0)];
    static readonly (string Id, string Method)[] Gemini =
        [("gemini-2.0-flash", "generateContent"), ("gemini-2.5-flash", "generateContent"), ("text-embedding-004", "embedContent")];
    static readonly string[] Claude = ["claude-sonnet-4-5", "claude-haiku-4-5"];
}
