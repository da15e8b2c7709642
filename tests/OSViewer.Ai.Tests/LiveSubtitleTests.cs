using System.Net.Http;
using OSViewer.Ai;
using OSViewer.Core.Domain;

namespace OSViewer.Ai.Tests;

/// <summary>Sessions and the factory as the App joins them, against the AI stand-in (stubs/AiStub).</summary>
public class LiveSubtitleTests
{
    static readonly string Stub = Environment.GetEnvironmentVariable("OSV_AI_STUB") ?? "http://127.0.0.1:5055";

    /// <summary>Sends a cloud vendor's https request to the stand-in, the vendor's host leading the path.</summary>
    sealed class ToStub() : DelegatingHandler(AiClientFactory.CreateHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            if (uri.Scheme == Uri.UriSchemeHttps) request.RequestUri = new Uri(Stub + "/" + uri.Host + uri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    static HttpClient Client() => new(new ToStub()) { Timeout = TimeSpan.FromSeconds(30) };

    static LiveSubtitleSettings Keyed(LiveSubtitleSettings s, params (AiVendor Vendor, string Key)[] keys) =>
        keys.Aggregate(s with { TargetLanguage = "ko" }, (x, k) => x with { ApiKeys = x.ApiKeys.SetItem(k.Vendor, k.Key) });

    /// <summary>16 kHz audio: sine tones (ms from, ms to, Hz) in silence, 1 s of silence after the last.</summary>
    internal static short[] Tones(params (int From, int To, int Hz)[] tones)
    {
        var samples = new short[(tones.Max(t => t.To) + 1000) * 16];
        foreach (var (from, to, hz) in tones)
            for (var i = from * 16; i < to * 16; i++) samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * hz * i / 16000));
        return samples;
    }

    /// <summary>Feeds the audio in 100 ms runs, as the player's feeder does, and flushes at the end.</summary>
    static LiveSubtitleSession Play(LiveSubtitleSettings settings, HttpClient http, short[] audio)
    {
        var session = new LiveSubtitleSession(settings, settings.EffectiveTargetLanguage(System.Globalization.CultureInfo.InvariantCulture), http);
        for (var at = 0; at < audio.Length; at += 1600)
            session.Feed(at / 16, audio.AsSpan(at, Math.Min(1600, audio.Length - at)));
        session.Flush();
        return session;
    }

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), "timed out");
    }

    [Fact]
    public async Task SelfHostedOneStep_TranslatesEachPieceOfSpeechAtItsTime()
    {
        using var http = Client();
        var settings = Keyed(LiveSetupPlans.OneStepServer(new LiveSubtitleSettings(), " " + Stub + "/v1 ", "qwen2.5-omni-7b"));
        await using var session = Play(settings, http, Tones((1000, 1800, 440), (3000, 3600, 660)));
        await Until(() => session.CuesAt(1500).Count > 0 && session.CuesAt(3300).Count > 0);

        // Each piece starts 200 ms before its speech (the chunker's preroll) and shows at least 1.5 s.
        var first = Assert.Single(session.CuesAt(1500));
        var second = Assert.Single(session.CuesAt(3300));
        Assert.Equal((800L, 2300L, "[Korean] TONE440."), (first.StartMs, first.EndMs, first.Text));
        Assert.Equal((2800L, 4300L, "[Korean] TONE660."), (second.StartMs, second.EndMs, second.Text));
    }

    [Fact]
    public async Task CloudTwoStep_TranslatesTheTranscriptLineByLineInOrder()
    {
        using var http = Client();
        // Claude cannot hear, so the wizard's plan takes Grok for the speech.
        var plan = LiveSetupPlans.Cloud(new LiveSubtitleSettings(), AiVendor.Claude, AiVendor.Grok);
        var settings = Keyed(plan, (AiVendor.Grok, "xai-key"), (AiVendor.Claude, "claude-key"));
        // The first two tones fall in one piece; Grok times each word, and each becomes its own line.
        await using var session = Play(settings, http, Tones((1000, 1600, 440), (1900, 2500, 660), (4000, 4600, 880)));
        await Until(() => session.CuesAt(2000).Count == 2 && session.CuesAt(4100).Count == 1);

        Assert.Equal(["1000-2500 [Korean] TONE440.", "1900-3400 [Korean] TONE660."],
            session.CuesAt(2000).Select(c => $"{c.StartMs}-{c.EndMs} {c.Text}"));
        Assert.Equal("4000-5500 [Korean] TONE880.", session.CuesAt(4100).Select(c => $"{c.StartMs}-{c.EndMs} {c.Text}").Single());
    }

    [Fact]
    public async Task Models_ListTheVendorsModelsThatFitEachUse()
    {
        using var http = Client();
        var ai = new AiClientFactory(http);
        Task<IReadOnlyList<string>> Models(AiVendor vendor, ModelUse use, string url = "") =>
            ai.ModelsAsync(vendor, url, "key", use);

        Assert.Equal(["gpt-4o-transcribe", "whisper-1"], await Models(AiVendor.OpenAi, ModelUse.Speech));
        Assert.Equal(["gpt-4o-audio-preview"], await Models(AiVendor.OpenAi, ModelUse.OneStep));
        Assert.Equal(["gpt-5-mini"], await Models(AiVendor.OpenAi, ModelUse.Translation));
        Assert.Equal(["grok-4", "grok-3-mini"], await Models(AiVendor.Grok, ModelUse.Translation));
        Assert.Equal(["gemini-2.5-flash", "gemini-2.0-flash"], await Models(AiVendor.Gemini, ModelUse.OneStep));
        Assert.Equal(["claude-sonnet-4-5", "claude-haiku-4-5"], await Models(AiVendor.Claude, ModelUse.Translation));
        // A self-hosted server's list is kept whole; the pasted address has neither scheme nor /v1.
        Assert.Equal(["whisper-large-v3", "qwen2.5-omni-7b"],
            await Models(AiVendor.SelfHosted, ModelUse.OneStep, new Uri(Stub).Authority));
    }

    [Theory]
    [InlineData("192.168.0.10:8080", "http://192.168.0.10:8080/v1")]
    [InlineData(" http://192.168.0.10:1234/v1/chat/completions/ ", "http://192.168.0.10:1234/v1")]
    [InlineData("https://ai.example.org/api/v1/models", "https://ai.example.org/api/v1")]
    [InlineData("http://localhost:8081/v1/audio/transcriptions", "http://localhost:8081/v1")]
    public void ApiBase_NormalisesPastedAddresses(string pasted, string expected) =>
        Assert.Equal(expected, AiClientFactory.ApiBase(pasted));

    [Fact]
    public async Task PlainHttpOutsideTheHomeNetwork_IsRefusedBeforeConnecting()
    {
        // 192.0.2.1 is documentation-only (RFC 5737); the handler refuses the literal before any socket exists.
        using var http = new HttpClient(AiClientFactory.CreateHandler());
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new AiClientFactory(http).ModelsAsync(AiVendor.SelfHosted, "http://192.0.2.1:9/v1", "", ModelUse.OneStep));
        Assert.IsType<AiInsecureConnectionException>(error.InnerException);
    }

    [Fact]
    public async Task ServiceErrors_BecomeTheirKinds()
    {
        using var http = Client();
        // A rejected key stops a session and is reported as Unauthorized.
        var settings = Keyed(LiveSetupPlans.Cloud(new LiveSubtitleSettings(), AiVendor.OpenAi), (AiVendor.OpenAi, "bad-key"));
        var failed = new TaskCompletionSource<LiveSubtitleError>();
        await using (var session = new LiveSubtitleSession(settings, "ko", http))
        {
            session.Failed += e => failed.TrySetResult(e);
            session.Feed(0, Tones((1000, 1800, 440)));
            session.Flush();
            var error = await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal((LiveSubtitleErrorKind.Unauthorized, 401), (error.Kind, error.Status));
        }

        // A model list refused for too many requests reads as RateLimited, as the settings page shows it.
        var limited = await Assert.ThrowsAsync<AiServiceException>(() =>
            new AiClientFactory(http).ModelsAsync(AiVendor.Grok, "", "rate-limited", ModelUse.Translation));
        var classified = LiveSubtitleError.Classify(limited);
        Assert.Equal((LiveSubtitleErrorKind.RateLimited, 429), (classified.Kind, classified.Status));
    }
}
