/*
 * Checks the subtitle pipeline: raw bytes go through SubtitleLoader.Parse with a file entry, and
 * only the entry's extension differs between the SRT, SMI, ASS and VTT cases. Parse returns one or
 * more SubtitleTrack values whose cues hold start and end milliseconds and text reduced to a small
 * tag set (<i>, <b>, <br>). The helpers fix both the decoding culture and the UI culture to en-US,
 * so results and track order do not depend on the machine. Later tests write tracks back out with
 * SubtitleExport, pair subtitle files with a video by name through SubtitleMatcher, and pick the
 * first subtitle shown through SubtitleChoice.Initial.
 */
using System.Globalization;
using System.Text;
using OSViewer.Core.Data;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.Subtitles;
using OSViewer.Core.Text;
using OSViewer.Core.UseCases;

namespace OSViewer.Core.Tests;

public class SubtitleTests
{
    /// <summary>
    /// CRLF line endings and a first cue spread over two text lines, which the parser joins with
    /// &lt;br&gt; while it keeps the inline &lt;i&gt; tags.
    /// </summary>
    const string Srt = "1\r\n00:00:01,000 --> 00:00:02,500\r\nHello <i>there</i>\r\nsecond line\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nBye\r\n";

    /// <summary>
    /// Text is the last Format field, so the comma inside "there, you" stays part of the cue. The
    /// second Dialogue holds only a {\p1} drawing, which is dropped, so a single cue remains.
    /// </summary>
    const string Ass = """
        [Script Info]
        ScriptType: v4.00+

        [V4+ Styles]
        Format: Name, Fontname, Fontsize
        Style: Default,Arial,20

        [Events]
        Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text
        Dialogue: 0,0:00:01.00,0:00:02.50,Default,,0,0,0,,{\i1}Hi{\i0}\Nthere, you
        Dialogue: 0,0:00:03.00,0:00:04.00,Default,,0,0,0,,{\p1}m 0 0 l 10 10{\p0}
        """;

    /// <summary>
    /// The UI culture passed last decides which SMI language track comes first, as in
    /// SmiClassesBecomeTracksUiLanguageFirst.
    /// </summary>
    static SubtitleLoader Loader(IFileSystemProvider fileSystems)
        => new(fileSystems, new CultureTextDecoding(() => new CultureInfo("en-US")), () => new CultureInfo("en-US"));

    /// <summary>
    /// The file systems here are empty and every source id resolves to null, which is enough
    /// because Parse works on the bytes it is given and opens nothing.
    /// </summary>
    static IReadOnlyList<SubtitleTrack> Parse(string name, string text)
        => Loader(new FileSystemProvider(new MemoryFactory(), _ => null)).Parse(Encoding.UTF8.GetBytes(text), Entry(name), "auto");

    /// <summary>
    /// The path is "/" plus the name, so it matches dictionary keys such as "/m.srt" in
    /// MemoryFileSystem; false marks a file, not a folder.
    /// </summary>
    static FileEntry Entry(string name) => new(name, "/" + name, false);

    [Fact]
    public async Task SrtIsReadAndParsed()
    {
        using var w = new World(new() { ["/m.srt"] = Encoding.UTF8.GetBytes(Srt) });
        var loader = Loader(w.FileSystems);
        var file = Entry("m.srt");
        // ReadBytesAsync goes through World's FileSystemProvider, which gives Source.Local a
        // MemoryFileSystem over the dictionary above.
        var track = Assert.Single(loader.Parse(await loader.ReadBytesAsync(Source.Local, file), file, "auto"));
        // SRT times use a comma before the milliseconds: 00:00:02,500 becomes 2500.
        Assert.Equal(new SubtitleCue[] { new(1000, 2500, "Hello <i>there</i><br>second line"), new(3000, 4000, "Bye") }, track.Cues);
    }

    [Fact]
    public void SmiClassesBecomeTracksUiLanguageFirst()
    {
        // Each style class, KRCC and ENCC, becomes its own track; the &nbsp; sync at 2000 closes
        // the earlier cues and adds none of its own.
        var tracks = Parse("m.smi", """
            <SAMI><HEAD><STYLE><!--
            .KRCC { Name:Korean; lang:ko-KR; }
            .ENCC { Name:English; lang:en-US; }
            --></STYLE></HEAD><BODY>
            <SYNC Start=1000><P Class=KRCC>안녕<P Class=ENCC>Hello
            <SYNC Start=2000><P Class=KRCC>&nbsp;<P Class=ENCC>&nbsp;
            </BODY></SAMI>
            """);
        // Each label is the file name plus the class's Name value, with English first because the
        // UI culture is en-US.
        Assert.Equal(["m.smi (English)", "m.smi (Korean)"], tracks.Select(t => t.Label));
        Assert.Equal(new SubtitleCue(1000, 2000, "Hello"), Assert.Single(tracks[0].Cues));
        Assert.Equal(new SubtitleCue(1000, 2000, "안녕"), Assert.Single(tracks[1].Cues));
    }

    [Fact]
    public void AssDialogueKeepsStylesAndBreaksAndDropsDrawings()
    {
        var track = Assert.Single(Parse("m.ass", Ass));
        // ASS times count hundredths of a second, so 0:00:02.50 becomes 2500; {\i1}…{\i0} turns
        // into <i>…</i> and \N into <br>.
        Assert.Equal(new SubtitleCue(1000, 2500, "<i>Hi</i><br>there, you"), Assert.Single(track.Cues));
        // AssSource keeps the whole script as read, and export writes it back unchanged.
        Assert.Equal(Ass, track.AssSource);
    }

    [Fact]
    public void VttCuesLoseTimestampsAndOverrides()
    {
        // The header, the cue identifier "intro" and the "align:start" settings are skipped; the
        // inline <00:01.500> timestamp and the {\an8} override are removed, while <b> stays.
        // 01:00:00.000 gives 3,600,000 ms.
        var track = Assert.Single(Parse("m.vtt", "WEBVTT\n\nintro\n00:01.000 --> 00:02.000 align:start\n<00:01.500>Hi {\\an8}<b>there</b>\n\n01:00:00.000 --> 01:00:01.000\nBye\n"));
        Assert.Equal(new SubtitleCue[] { new(1000, 2000, "Hi <b>there</b>"), new(3_600_000, 3_601_000, "Bye") }, track.Cues);
    }

    [Fact]
    public void TracksAreExportedAsSrtOrAsTheirAssScript()
    {
        using var w = new World();
        var srt = Parse("m.srt", Srt).Single();
        // The slash in "a/b" becomes an underscore, so the file lands directly in the folder as
        // a_b.srt.
        var path = SubtitleExport.Write(srt, w.Dir, "a/b");
        Assert.Equal(Path.Combine(w.Dir, "a_b.srt"), path);
        // The written file starts with the three-byte UTF-8 byte order mark.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(path)[..3]);
        // Parsing the written SRT again gives the same cues, so the export round-trips.
        Assert.Equal(srt.Cues, Parse("a_b.srt", File.ReadAllText(path)).Single().Cues);
        Assert.Equal(Ass, File.ReadAllText(SubtitleExport.Write(Parse("m.ass", Ass).Single(), w.Dir, "m")));
    }

    [Fact]
    public void MatcherPairsSubtitlesByNameBestFirst()
    {
        FileEntry[] subtitles = [Entry("Other.srt"), Entry("MovieNight.srt"), Entry("movie.en.ass"), Entry("Movie.srt"), Entry("MOVIE.smi")];
        // With two videos in the folder only names whose stem matches ignoring case are kept;
        // "MovieNight" and "Other" are left out, and a language suffix such as ".en" ranks after
        // exact stems.
        Assert.Equal(["MOVIE.smi", "Movie.srt", "movie.en.ass"], SubtitleMatcher.Find(Entry("Movie.mkv"), subtitles, 2).Select(e => e.Name));
    }

    [Theory]
    [InlineData(1, 1)] // the only video takes any subtitle beside it
    [InlineData(2, 0)] // among several, an unrelated name matches none
    public void UnmatchedSubtitleGoesOnlyToALoneVideo(int videos, int found)
        => Assert.Equal(found, SubtitleMatcher.Find(Entry("Movie.mkv"), [Entry("Other.srt")], videos).Count);

    [Theory]
    [InlineData(SubtitlePriority.AiFirst, true, true, true, false, InitialSubtitle.Live)]
    [InlineData(SubtitlePriority.AiFirst, true, false, true, false, InitialSubtitle.External)] // live needs a video
    [InlineData(SubtitlePriority.VideoFirst, true, true, true, true, InitialSubtitle.External)]
    [InlineData(SubtitlePriority.VideoFirst, true, true, false, true, InitialSubtitle.Embedded)]
    [InlineData(SubtitlePriority.VideoFirst, true, true, false, false, InitialSubtitle.Live)] // live only where no track is
    [InlineData(SubtitlePriority.Manual, true, true, false, false, InitialSubtitle.None)]
    public void InitialSubtitleFollowsPriority(SubtitlePriority priority, bool live, bool isVideo, bool external, bool embedded, InitialSubtitle expected)
        => Assert.Equal(expected, SubtitleChoice.Initial(priority, live, isVideo, external, embedded));
}
