/*
 * Runs the local, FTP and SFTP file systems against real folders and servers prepared by the
 * shared App fixture, which the xUnit collection hands to every test here. Each test makes a fresh
 * folder through app.Folder, saves or builds a Source that points at it, then lists and reads
 * through app.ListAsync and app.ReadAsync. Failures arrive as SourceException, and the tests
 * compare its Reason and Detail. The SFTP cases follow the host key kept in the source's extras
 * from the first connection, through a changed key, to an explicit trust.
 */
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.Remote.Tests;

[Collection(nameof(App))]
public sealed class LocalFtpSftpTests(App app)
{
    /// <summary>
    /// Returns the exception so callers can check Reason and Detail; ThrowsAsync demands exactly
    /// SourceException, not a derived type.
    /// </summary>
    private static async Task<SourceException> FailsAsync(Func<Task> action) => await Assert.ThrowsAsync<SourceException>(action);

    /// <summary>Names, sizes and kinds of a listing, then a read from offset 3.</summary>
    private async Task ListsAndReadsAsync(Source source)
    {
        var list = await app.ListAsync(source);
        var movie = list.Single(e => e.Name == "movie.mkv");
        // The movie holds the ten bytes "0123456789" and its kind comes from the .mkv extension.
        Assert.Equal((10L, MediaKind.Video, false), (movie.Size, movie.Kind, movie.IsDirectory));
        Assert.Equal(MediaKind.Text, list.Single(e => e.Name == "notes.txt").Kind);
        Assert.Equal(MediaKind.Folder, list.Single(e => e.Name == "sub").Kind);
        // Offset 3 skips "012", leaving "3456789".
        Assert.Equal("3456789", await app.ReadAsync(source, movie, 3));
    }

    private string Folder() => app.Folder(("movie.mkv", "0123456789"), ("notes.txt", "hello"));

    [Fact]
    public async Task Local_lists_a_folder_reads_at_an_offset_and_gives_its_local_path()
    {
        // Local sources take an absolute path, so the folder name is joined to App.Data.
        var dir = Path.Combine(App.Data, Folder());
        var source = app.Save(new Source { Type = SourceType.Local, Path = dir });
        await ListsAndReadsAsync(source);
        var fs = app.FileSystems.Get(source);
        // For a local source LocalPath is the file's real path on disk.
        Assert.Equal(Path.Combine(dir, "notes.txt"), fs.LocalPath((await fs.ListAsync(fs.Root)).Single(e => e.Name == "notes.txt")));
        // The root entry is reused with a path that does not exist, and the failure comes back as
        // a SourceException with NotFound.
        Assert.Equal(FailureReason.NotFound, (await FailsAsync(() => fs.ListAsync(fs.Root with { Path = dir + "/gone" }))).Reason);
    }

    [Fact]
    public async Task Local_without_a_path_lists_the_volumes_in_order()
    {
        var volumes = await app.ListAsync(Source.Local);
        Assert.Contains(volumes, v => v.Path == "/");
        Assert.All(volumes, v => Assert.True(v.IsDirectory));
        // Volumes carry FixedOrder values 1, 2, … with no gaps.
        Assert.Equal(Enumerable.Range(1, volumes.Count), volumes.Select(v => v.FixedOrder));
        // The volume list itself has no path on disk.
        Assert.Null(app.FileSystems.Get(Source.Local).LocalPath(app.FileSystems.Get(Source.Local).Root));
    }

    [Fact]
    public async Task Ftp_lists_and_reads_and_refuses_a_wrong_password()
    {
        var dir = "/" + Folder();
        // FTP paths are relative to the server root, hence the leading slash.
        await ListsAndReadsAsync(app.Remote(SourceType.Ftp, 2121, dir));
        var wrong = app.Remote(SourceType.Ftp, 2121, dir, password: "nope");
        Assert.Equal(FailureReason.AuthenticationFailed, (await FailsAsync(() => app.ListAsync(wrong))).Reason);
    }

    [Fact]
    public async Task Ftp_reads_names_in_the_encoding_the_source_names()
    {
        var dir = app.Folder();
        // The name is written as raw CP949 bytes; Resolve returns an Encoding or null.
        App.CreateRawName(dir, OSViewer.Core.Text.CharsetNames.Resolve("CP949")!.GetBytes("한글 자막.smi"));
        // The Encoding extra makes the FTP listing decode names as CP949, so the Korean name comes
        // back intact.
        var source = app.Remote(SourceType.Ftp, 2121, "/" + dir).WithExtra(ExtraKeys.Encoding, "CP949");
        Assert.Contains(await app.ListAsync(app.Save(source)), e => e.Name == "한글 자막.smi");
    }

    [Fact]
    public async Task Sftp_lists_and_reads_and_remembers_the_host_key_of_the_first_connection()
    {
        var source = app.Remote(SourceType.Sftp, 2222, Path.Combine(App.Data, Folder()));
        await ListsAndReadsAsync(source);
        // The first connection reports the key it saw and stores it in the source's HostKey extra
        // without asking.
        var reported = app.HostKeys.Single(k => k.Source.Id == source.Id).Value;
        Assert.StartsWith("ssh-ed25519 SHA256:", reported);
        Assert.Equal(reported, app.Sources.Get(source.Id)!.Extra(ExtraKeys.HostKey));
    }

    [Fact]
    public async Task Sftp_refuses_a_changed_host_key_until_the_user_trusts_it()
    {
        var source = app.Remote(SourceType.Sftp, 2222, Path.Combine(App.Data, Folder()));
        await app.ListAsync(source);
        var first = app.Sources.Get(source.Id)!.Extra(ExtraKeys.HostKey)!;
        App.Servers("sftp-rekey");
        // Once the server key differs from the stored one, listing fails and Detail carries the
        // new fingerprint.
        var failure = await FailsAsync(() => app.ListAsync(source));
        Assert.Equal(FailureReason.HostKeyChanged, failure.Reason);
        Assert.StartsWith("ssh-ed25519 SHA256:", failure.Detail);
        Assert.NotEqual(first, failure.Detail);
        // The prompt pairs the new key with the one stored before.
        Assert.Equal(new TrustPrompt(TrustPromptKind.HostKeyChanged, failure.Detail!, first), TrustPrompt.Of(app.Sources.Get(source.Id)!, failure));
        // Trusting stores Detail as the HostKey extra, after which the same source lists again.
        Assert.True(app.UseCases.TrustServerKey(source.Id, failure));
        Assert.Equal(failure.Detail, app.Sources.Get(source.Id)!.Extra(ExtraKeys.HostKey));
        Assert.Contains(await app.ListAsync(source), e => e.Name == "movie.mkv");
    }
}
