/*
 * Runs SMB, WebDAV and DLNA sources against the servers of the shared App fixture, plus a separate
 * SSDP discovery test. Each case builds a Source, lists it through app.ListAsync and reads through
 * app.ReadAsync, checking names, sizes, kinds and offsets. SMB with an empty path lists its shares
 * as top-level entries; WebDAV is tried over plain HTTP and over HTTPS with a certificate refused
 * until pinned; DLNA browsing walks containers by passing an entry from one listing into the next.
 * DlnaDiscoveryTests joins the same collection but carries a trait so it can be filtered in or
 * out.
 */
using System.Net.NetworkInformation;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.Remote.Tests;

[Collection(nameof(App))]
public sealed class SmbWebDavDlnaTests(App app)
{
    private static async Task<SourceException> FailsAsync(Func<Task> action) => await Assert.ThrowsAsync<SourceException>(action);

    /// <summary>
    /// One ten-byte file, read later from offset 6.
    /// </summary>
    private string Folder() => app.Folder(("movie.mkv", "0123456789"));

    private async Task ListsAndReadsAsync(Source source)
    {
        var list = await app.ListAsync(source);
        Assert.True(list.Single(e => e.Name == "sub").IsDirectory);
        var movie = list.Single(e => e.Name == "movie.mkv");
        Assert.Equal((10L, MediaKind.Video), (movie.Size, movie.Kind));
        // Offset 6 of "0123456789" leaves "6789".
        Assert.Equal("6789", await app.ReadAsync(source, movie, 6));
    }

    [Fact]
    public async Task Smb_lists_shares_then_a_folder_and_reads_at_an_offset()
    {
        // With an empty path the listing is the server's shares, and each share's path is "/" plus
        // its name.
        var shares = await app.ListAsync(app.Remote(SourceType.Smb, 4445, ""));
        Assert.Equal(["media"], shares.Select(s => s.Name));
        Assert.Equal("/media", shares[0].Path);
        // A folder path starts with the share, then the folder inside it.
        await ListsAndReadsAsync(app.Remote(SourceType.Smb, 4445, "/media/" + Folder()));
    }

    [Fact]
    public async Task Smb_refuses_a_wrong_password()
    {
        var wrong = app.Remote(SourceType.Smb, 4445, "/media", password: "nope");
        Assert.Equal(FailureReason.AuthenticationFailed, (await FailsAsync(() => app.ListAsync(wrong))).Reason);
    }

    [Fact]
    public async Task WebDav_over_plain_http_to_loopback_lists_and_reads_a_range()
    {
        // Port 0 is passed because the host string already carries scheme, address and port; the
        // folder is relative to the dav base.
        await ListsAndReadsAsync(app.Remote(SourceType.WebDav, 0, Folder(), host: "http://127.0.0.1:8080/dav"));
    }

    [Fact]
    public async Task WebDav_refuses_a_self_signed_certificate_until_the_user_pins_it()
    {
        var source = app.Remote(SourceType.WebDav, 0, Folder(), host: "https://127.0.0.1:8443/dav");
        // The self-signed certificate fails the first listing with UntrustedCertificate.
        var failure = await FailsAsync(() => app.ListAsync(source));
        Assert.Equal(FailureReason.UntrustedCertificate, failure.Reason);
        // Detail is a fingerprint of 32 uppercase hex byte pairs joined by colons.
        Assert.Matches("^([0-9A-F]{2}:){31}[0-9A-F]{2}$", failure.Detail);
        // Nothing was pinned before, so the prompt has no previous value.
        Assert.Equal(new TrustPrompt(TrustPromptKind.NewCertificate, failure.Detail!, null), TrustPrompt.Of(source, failure));
        Assert.True(app.UseCases.TrustServerKey(source.Id, failure));
        // The saved source is read back from the repository, since the pin lives there rather than
        // in the earlier source object.
        await ListsAndReadsAsync(app.Sources.Get(source.Id)!);
        // Only a certificate the system trusts is reported as seen; a pinned one is not.
        Assert.DoesNotContain(app.Certificates, c => c.Source.Id == source.Id);
    }

    [Fact]
    public async Task Dlna_lists_containers_and_items_typed_by_mime_and_reads_a_file()
    {
        // A DLNA source needs only the control address as Host; it has no path.
        var source = app.Save(new Source { Type = SourceType.Dlna, Name = "OSViewer Test", Host = App.DlnaControl });
        var root = await app.ListAsync(source);
        // Order() sorts the names so the server's own container order does not matter.
        Assert.Equal(["Browse Folders", "Music", "Pictures", "Video"], root.Select(e => e.Name).Order());
        var folders = await app.ListAsync(source, root.Single(e => e.Name == "Browse Folders"));
        // Single asserts each folder holds exactly one item.
        var tone = (await app.ListAsync(source, folders.Single(e => e.Name == "Music"))).Single();
        var gray = (await app.ListAsync(source, folders.Single(e => e.Name == "Pictures"))).Single();
        // The items have no extension, so their kinds come from the MIME types the server reports.
        Assert.Equal(("tone", MediaKind.Audio, "gray", MediaKind.Image), (tone.Name, tone.Kind, gray.Name, gray.Kind));
        Assert.StartsWith("RIFF", await app.ReadAsync(source, tone));
        // A WAV file starts with "RIFF", a four-byte size, then "WAVE", so reading from offset 8
        // shows that the offset is honoured.
        Assert.Equal("WAVE", (await app.ReadAsync(source, tone, 8))[..4]);
    }
}

/// <summary>
/// SSDP search: run only inside the servers' network namespace, where the multicast cannot leave
/// the machine (`ip netns exec osvtest-dlna dotnet test ... --filter Category=DlnaDiscovery`).
/// </summary>
[Collection(nameof(App))]
[Trait("Category", "DlnaDiscovery")]
public sealed class DlnaDiscoveryTests(App app)
{
    [Fact]
    public async Task Discovery_finds_the_media_server_and_its_listing_works()
    {
        // Fails, rather than searching, anywhere the multicast could reach a real network.
        Assert.All(NetworkInterface.GetAllNetworkInterfaces(), n => Assert.Contains(n.Name, new[] { "lo", "osv-veth1" }));
        // force asks for a fresh search even if one already ran.
        await app.Directory.DiscoverAsync(force: true);
        var found = app.Directory.All.Single(s => s.IsDiscovered);
        Assert.Equal(("OSViewer Test", App.DlnaControl, SourceType.Dlna), (found.Name, found.Host, found.Type));
        // Find by id returns an equal source to the one listed in All.
        Assert.Equal(found, app.Directory.Find(found.Id));
        Assert.Contains(await app.ListAsync(found), e => e.Name == "Music");
    }
}
