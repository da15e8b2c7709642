using System.Collections.Immutable;
using OSViewer.Core.Data;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.Core.Tests;

public class StoreTests
{
    static readonly FileEntry Shows = new("shows", "/shows", true);
    static FileEntry Video(string name) => new(name, "/shows/" + name, false, 100);

    [Fact]
    public void SourceIsSavedSealedAndReadBack()
    {
        using var w = new World();
        var source = new Source { Type = SourceType.Sftp, Name = "NAS", Host = "nas", Port = 2222, Path = "/media", Username = "bob", Password = "s3cret" }
            .WithExtra(ExtraKeys.HostKey, "ssh-ed25519 FP");
        var id = w.Sources.Save(source);
        Assert.Equal(source with { Id = id }, new SqliteSourceRepository(w.Db, w.Cipher).Get(id));
        Assert.Equal(w.Cipher.Encrypt("s3cret"), w.Raw("SELECT password FROM source"));
    }

    [Fact]
    public void ProgressIsSavedAndFoundAgain()
    {
        using var w = new World();
        var a = PlaybackProgress.Record(1, Shows, Video("a.mkv"), 30_000, 100_000, subtitleOffsetMs: 250)!;
        var done = PlaybackProgress.Record(1, Shows, Video("b.mkv"), 99_000, 100_000, finished: true)! with { UpdatedAt = a.UpdatedAt + 1 };
        var other = a with { SourceId = 2, UpdatedAt = a.UpdatedAt + 2 };
        foreach (var p in new[] { a, done, other }) w.Progress.Save(p);

        Assert.Equal(a, w.Progress.Get(1, "/shows/a.mkv"));
        Assert.Equal(["/shows/a.mkv", "/shows/b.mkv"], w.Progress.ForFiles(1, ["/shows/a.mkv", "/shows/b.mkv", "/shows/c.mkv"]).Keys.Order());
        Assert.Equal([other, a], w.Progress.Recent(10));
    }

    [Theory]
    [InlineData(MediaKind.Video, 0L, false, null)]            // no duration: nothing to resume
    [InlineData(MediaKind.Audio, 599_000L, false, null)]      // audio under ten minutes is not recorded
    [InlineData(MediaKind.Audio, 600_000L, false, 30_000L)]
    [InlineData(MediaKind.Video, 100_000L, true, 100_000L)]   // finished stores the duration
    public void RecordRules(MediaKind kind, long duration, bool finished, long? stored)
        => Assert.Equal(stored, PlaybackProgress.Record(1, Shows, Video("a"), 30_000, duration, kind, finished)?.Position);

    [Theory]
    [InlineData(ResumeMode.Ask, 30_000L, "Ask")]
    [InlineData(ResumeMode.Always, 30_000L, "At")]
    [InlineData(ResumeMode.Never, 30_000L, "Beginning")]
    [InlineData(ResumeMode.Always, 9_000L, "Beginning")]     // under ten seconds is not resumable
    public void ResumeStartFollowsTheMode(ResumeMode mode, long position, string expected)
    {
        var saved = PlaybackProgress.Record(1, Shows, Video("a.mkv"), position, 100_000);
        ResumeStart want = expected switch
        {
            "Ask" => new ResumeStart.Ask(position),
            "At" => new ResumeStart.At(position),
            _ => new ResumeStart.Beginning(),
        };
        Assert.Equal(want, ResumeStart.Of(saved, mode));
    }

    [Fact]
    public async Task PlaybackStartGathersResumeRotationAndDecoder()
    {
        using var w = new World();
        var settings = new JsonSettingsRepository(w.PathOf("settings.json"));
        settings.Update(s => s with { ResumeMode = ResumeMode.Always });
        var id = w.Sources.Save(new Source { Type = SourceType.Local, Path = "/" });
        var file = new FileEntry("a.mkv", "/a.mkv", false);
        w.Progress.Save(PlaybackProgress.Record(id, new FileEntry("", "/", true), file, 30_000, 100_000, subtitleOffsetMs: 250)!);
        w.ViewState.SetRotation(id, file.Path, 90);
        w.ViewState.SetDecoder(id, file.Path, VideoDecoder.Software);

        var start = await PlaybackStart.LoadAsync(w.FileSystems, w.Progress, w.ViewState, settings, w.Sources.Get(id)!, file);
        Assert.Equal(new PlaybackStart("/mem/a.mkv", new ResumeStart.At(30_000), 250, VideoDecoder.Software, 90, false), start);
    }

    [Fact]
    public void ViewStateKeepsRotationAndDecoderPerFile()
    {
        using var w = new World();
        w.ViewState.SetRotation(1, "/a.mkv", -90);
        w.ViewState.SetDecoder(1, "/a.mkv", VideoDecoder.Software);
        Assert.Equal((270, VideoDecoder.Software), (w.ViewState.Rotation(1, "/a.mkv"), w.ViewState.Decoder(1, "/a.mkv")));
        Assert.Equal((0, VideoDecoder.Auto), (w.ViewState.Rotation(2, "/a.mkv"), w.ViewState.Decoder(2, "/a.mkv")));

        w.ViewState.SetRotation(1, "/a.mkv", 360);
        w.ViewState.SetDecoder(1, "/a.mkv", VideoDecoder.Auto);
        Assert.Equal(0L, w.Raw("SELECT COUNT(*) FROM view_state")); // back at the defaults: no row
    }

    [Fact]
    public void SettingsAreWrittenAndReloaded()
    {
        using var w = new World();
        var repo = new JsonSettingsRepository(w.PathOf("settings.json"));
        AppSettings? told = null;
        repo.Changed += s => told = s;
        repo.Update(s => s with { ResumeMode = ResumeMode.Always, SubtitleEncoding = "CP949", Picture = new(Warmth: 2) });
        Assert.Equal(repo.Settings, told);
        Assert.Equal(repo.Settings, new JsonSettingsRepository(w.PathOf("settings.json")).Settings);
    }

    [Fact]
    public void LiveSettingsKeepApiKeysSealedOnDisk()
    {
        using var w = new World();
        var path = w.PathOf("live-subtitles.json");
        var live = new JsonLiveSubtitleSettingsRepository(path, w.Cipher);
        live.Update(s => s with
        {
            Mode = LiveSubtitleMode.TwoStep, Speech = AiVendor.OpenAi, Translation = AiVendor.Claude,
            ApiKeys = s.ApiKeys.SetItem(AiVendor.OpenAi, "sk-open").SetItem(AiVendor.Claude, ""),
        });
        var disk = File.ReadAllText(path);
        Assert.DoesNotContain("sk-open", disk);
        Assert.Contains(w.Cipher.Encrypt("sk-open"), disk);
        // An empty key is not written, so it is gone after the reload.
        Assert.Equal(live.Settings with { ApiKeys = live.Settings.ApiKeys.Remove(AiVendor.Claude) },
            new JsonLiveSubtitleSettingsRepository(path, w.Cipher).Settings);
    }

    [Theory]
    [InlineData(LiveSubtitleMode.OneStep, AiVendor.SelfHosted, "http://127.0.0.1:5055", false, true)]
    [InlineData(LiveSubtitleMode.OneStep, AiVendor.SelfHosted, "", true, false)]   // self-hosted needs its URL
    [InlineData(LiveSubtitleMode.OneStep, AiVendor.OpenAi, "", false, false)]      // a cloud vendor needs its key
    [InlineData(LiveSubtitleMode.OneStep, AiVendor.Claude, "", true, false)]       // Claude cannot hear
    [InlineData(LiveSubtitleMode.TwoStep, AiVendor.Claude, "", true, false)]       // nor transcribe
    [InlineData(LiveSubtitleMode.TwoStep, AiVendor.Grok, "", true, true)]
    public void LiveSettingsAreConfiguredPerMode(LiveSubtitleMode mode, AiVendor vendor, string url, bool keyed, bool configured)
    {
        var keys = keyed ? ImmutableDictionary<AiVendor, string>.Empty.Add(vendor, "k").SetItem(AiVendor.Claude, "k")
            : ImmutableDictionary<AiVendor, string>.Empty;
        var s = new LiveSubtitleSettings
        {
            Mode = mode, OneStep = vendor, OneStepUrl = url, Speech = vendor, SpeechUrl = url,
            Translation = AiVendor.Claude, ApiKeys = keys,
        };
        Assert.Equal(configured, s.IsConfigured);
    }
}
