/*
 * Checks the stream server and Core use cases over files on real FTP and SFTP servers, not in
 * memory. FtpFileAsync makes a folder with one file and returns the source and that file's listed
 * entry, which the tests hand to MediaStreamServer, SubtitleLoader, ReadTextUseCase and
 * LocalCopyStore. The invariant culture keeps decoding the same on every machine.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using OSViewer.Core.Data;
using OSViewer.Core.Domain;
using OSViewer.Core.Subtitles;
using OSViewer.Core.Text;
using OSViewer.Core.UseCases;
using OSViewer.Remote.Streaming;

namespace OSViewer.Remote.Tests;

/// <summary>The stream server and the Core jobs that read through a real file system.</summary>
[Collection(nameof(App))]
public sealed class StreamAndCoreTests(App app)
{
    private readonly CultureTextDecoding _decoding = new(() => CultureInfo.InvariantCulture);

    private async Task<(Source Source, FileEntry File)> FtpFileAsync(string name, string text)
    {
        // The folder name from app.Folder is relative, so a slash makes it a path from the FTP
        // root.
        var source = app.Remote(SourceType.Ftp, 2121, "/" + app.Folder((name, text)));
        return (source, (await app.ListAsync(source)).Single(e => e.Name == name));
    }

    [Fact]
    public async Task Stream_server_serves_a_range_of_a_registered_file_until_it_is_unregistered()
    {
        var (source, file) = await FtpFileAsync("clip.mp4", "0123456789");
        using var server = new MediaStreamServer(app.FileSystems);
        using var http = new HttpClient();
        // Register returns a URL that ends in the file's name.
        var url = server.Register(source, file);
        Assert.EndsWith("/clip.mp4", url);

        // The range 2–5 is inclusive, so four bytes "2345" come back with the total length 10 in
        // Content-Range.
        using var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(2, 5) } };
        using var partial = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("bytes 2-5/10", partial.Content.Headers.ContentRange!.ToString());
        // The content type follows the .mp4 extension.
        Assert.Equal("video/mp4", partial.Content.Headers.ContentType!.MediaType);
        Assert.Equal("2345", await partial.Content.ReadAsStringAsync());

        using var past = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(10, null) } };
        // A range starting at 10 begins at the end of a ten-byte file and is refused with 416.
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await http.SendAsync(past)).StatusCode);

        server.Unregister(url);
        // After Unregister the same URL gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Subtitle_loader_reads_and_parses_a_sidecar_file()
    {
        var source = app.Remote(SourceType.Sftp, 2222, Path.Combine(App.Data,
            app.Folder(("movie.srt", "1\n00:00:01,000 --> 00:00:02,500\nHello\n\n2\n00:00:03,000 --> 00:00:04,000\nWorld\n"))));
        var file = (await app.ListAsync(source)).Single(e => e.Name == "movie.srt");
        var loader = new SubtitleLoader(app.FileSystems, _decoding, () => CultureInfo.InvariantCulture);
        // A null encoding still parses this ASCII file with LF line endings.
        var cues = loader.Parse(await loader.ReadBytesAsync(source, file), file, null).Single().Cues;
        Assert.Equal([(1000L, 2500L, "Hello"), (3000L, 4000L, "World")], cues.Select(c => (c.StartMs, c.EndMs, c.Text)));
    }

    [Fact]
    public async Task Read_text_tells_when_it_stopped_at_the_limit()
    {
        var (source, file) = await FtpFileAsync("readme.txt", "héllo world");
        var read = new ReadTextUseCase(app.FileSystems, _decoding, new JsonSettingsRepository(Path.Combine(app.Temp, "settings.json")));
        Assert.Equal(new ReadTextUseCase.Result("héllo world", false), await read.ReadAsync(source, file));
        // A limit of 6 bytes holds "h" (1) + "é" (2) + "llo" (3), so the text stops at "héllo" and
        // Truncated is true.
        Assert.Equal(new ReadTextUseCase.Result("héllo", true), await read.ReadAsync(source, file, maxBytes: 6));
    }

    [Fact]
    public async Task Local_copy_is_downloaded_once_and_reused_while_local_files_are_used_in_place()
    {
        var (source, file) = await FtpFileAsync("song.mp3", "abcdef");
        var store = new LocalCopyStore(app.FileSystems, Path.Combine(app.Temp, "cache"));
        var copy = await store.ObtainAsync(source, file);
        Assert.Equal("abcdef", File.ReadAllText(copy));
        // The remote file is deleted, so a second call can succeed only from the cached copy.
        File.Delete(Path.Combine(App.Data, source.Path.TrimStart('/'), "song.mp3"));
        Assert.Equal(copy, await store.ObtainAsync(source, file));

        // A local source over the cache folder lists the copy under its own path.
        var local = app.Save(new Source { Type = SourceType.Local, Path = Path.GetDirectoryName(copy)! });
        var entry = (await app.ListAsync(local)).Single(e => e.Path == copy);
        // For a local file ObtainAsync returns the file's own path rather than copying it.
        Assert.Equal(copy, await store.ObtainAsync(local, entry));
    }
}
