using OSViewer.Ai;
using OSViewer.Core.Domain;

namespace OSViewer.Ai.Tests;

/// <summary>The rules the setup wizard and the live session rest on.</summary>
public class RuleTests
{
    [Fact]
    public void LiveSetupPlans_FollowWhatEachVendorCanDo()
    {
        Assert.DoesNotContain(AiVendor.SelfHosted, LiveSetupPlans.CloudVendors);
        Assert.Equal([AiVendor.OpenAi, AiVendor.Gemini, AiVendor.Grok], LiveSetupPlans.CloudSpeechVendors);
        Assert.Equal([CloudSetup.OneStep, CloudSetup.OneStep, CloudSetup.TwoStepSameVendor, CloudSetup.NeedsSpeechVendor],
            new[] { AiVendor.OpenAi, AiVendor.Gemini, AiVendor.Grok, AiVendor.Claude }.Select(LiveSetupPlans.ForCloud));

        var draft = new LiveSubtitleSettings { OneStepModel = "old", SpeechModel = "old", TranslationModel = "old" };
        var grok = LiveSetupPlans.Cloud(draft, AiVendor.Grok, AiVendor.OpenAi);
        // Grok hears for itself, so the speech vendor offered is ignored; the old models are cleared.
        Assert.Equal((LiveSubtitleMode.TwoStep, AiVendor.Grok, AiVendor.Grok, "", ""),
            (grok.Mode, grok.Speech, grok.Translation, grok.SpeechModel, grok.TranslationModel));
        Assert.Equal([AiVendor.Grok], LiveSetupPlans.MissingKeys(grok));
        Assert.Throws<ArgumentException>(() => LiveSetupPlans.Cloud(draft, AiVendor.Claude, AiVendor.Claude));
        Assert.Throws<ArgumentException>(() => LiveSetupPlans.Cloud(draft, AiVendor.SelfHosted));
        Assert.Throws<ArgumentException>(() => LiveSetupPlans.CloudSpeech(draft, AiVendor.Claude));

        var server = LiveSetupPlans.OneStepServer(draft, " http://192.168.0.10:8080/v1 ", "m");
        Assert.Equal((AiVendor.SelfHosted, "http://192.168.0.10:8080/v1"), (server.OneStep, server.OneStepUrl));
        Assert.True(server.IsConfigured);
        Assert.Empty(LiveSetupPlans.MissingKeys(server));
    }

    /// <summary>Speech as "from-to" ms spans of a tone; the chunks expected as "start-end" ms.</summary>
    [Theory]
    [InlineData("1000-1800", "800-1960")]               // 200 ms preroll, 160 ms of the pause kept
    [InlineData("1000-1400 1700-2100", "800-2260")]     // a 300 ms pause does not cut
    [InlineData("1000-1400 1800-2200", "800-1560 1760-2360")] // a 400 ms pause does; the next preroll is only what followed the cut
    [InlineData("1000-1080", "")]                       // under 100 ms of speech is dropped
    [InlineData("0-6000 6020-8000", "0-6000 6000-8160")] // past 7 s, cut at the quietest frame
    public void SpeechChunker_CutsWhereTheTalkingPauses(string speech, string expected)
    {
        var tones = speech.Split(' ').Select(s => s.Split('-').Select(int.Parse).ToArray()).Select(p => (p[0], p[1], 440)).ToArray();
        var chunks = new List<SpeechChunk>();
        var chunker = new SpeechChunker(chunks.Add);
        chunker.Push(0, LiveSubtitleTests.Tones(tones));
        chunker.Flush();
        Assert.Equal(expected, string.Join(" ", chunks.Select(c => $"{c.StartMs}-{c.EndMs}")));
    }

    [Fact]
    public void SpeechChunker_AJumpInTimeEndsThePiece()
    {
        var chunks = new List<SpeechChunk>();
        var chunker = new SpeechChunker(chunks.Add);
        var tone = LiveSubtitleTests.Tones((0, 500, 440))[..8000];
        chunker.Push(1_000_000, tone);
        chunker.Push(9_000_000, tone);
        Assert.Equal("1000-1500", string.Join(" ", chunks.Select(c => $"{c.StartMs}-{c.EndMs}")));
    }
}
