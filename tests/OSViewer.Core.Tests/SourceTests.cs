using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.Core.Tests;

public class SourceTests
{
    static SourceUseCases UseCases(World w) => new(w.Sources, w.Progress, w.ViewState, w.FileSystems);

    [Fact]
    public void PastedFtpAddressGivesEndpointAndCredentials()
    {
        var s = new SourceForm(SourceType.Ftp, "ftp://bob:p%40ss@nas:2121/media/").ToSource(null);
        Assert.Equal(("nas", 2121, "/media", "bob", "p@ss"), (s.Host, s.Port, s.Path, s.Username, s.Password));
    }

    [Fact]
    public void PastedWebDavAddressKeepsItsHttpsScheme()
    {
        var s = new SourceForm(SourceType.WebDav, "https://bob:pw@nas:8443/dav").ToSource(null);
        Assert.Equal(("https://nas:8443/dav", true, "bob", "pw"), (s.Host, s.Secure, s.Username, s.Password));
    }

    [Theory]
    [InlineData("nas", "old", "ssh-ed25519 FP")] // the same server keeps a blank password and its pin
    [InlineData("nas2", "", null)]               // another server takes neither
    public void EditingKeepsPasswordAndPinOnlyOnTheSameServer(string host, string password, string? pin)
    {
        var original = new Source { Id = 5, Type = SourceType.Sftp, Host = "nas", Username = "bob", Password = "old" }
            .WithExtra(ExtraKeys.HostKey, "ssh-ed25519 FP");
        var s = new SourceForm(SourceType.Sftp, host, Username: "bob").ToSource(original);
        Assert.Equal((5L, password, pin), (s.Id, s.Password, s.Extra(ExtraKeys.HostKey)));
    }

    [Theory]
    [InlineData(null, "ssh-ed25519 FP", "ssh-ed25519 FP")]          // the first key is stored
    [InlineData("FP", "ssh-ed25519 FP", "ssh-ed25519 FP")]          // a legacy pin gains its type
    [InlineData("ssh-ed25519 FP", "ssh-rsa OTHER", "ssh-ed25519 FP")] // a known key is not replaced
    public void RememberHostKeyStoresTheLearnedKey(string? stored, string learned, string expected)
    {
        using var w = new World();
        var source = new Source { Type = SourceType.Sftp, Host = "nas" };
        var id = w.Sources.Save(stored is null ? source : source.WithExtra(ExtraKeys.HostKey, stored));
        UseCases(w).RememberHostKey(w.Sources.Get(id)!, learned);
        Assert.Equal(expected, w.Sources.Get(id)!.Extra(ExtraKeys.HostKey));
    }

    [Fact]
    public void TrustServerKeyPinsThePresentedKeyAndDropsTheConnection()
    {
        using var w = new World();
        var id = w.Sources.Save(new Source { Type = SourceType.Sftp, Host = "nas" }.WithExtra(ExtraKeys.HostKey, "ssh-ed25519 OLD"));
        var open = (MemoryFileSystem)w.FileSystems.Get(w.Sources.Get(id)!);
        var useCases = UseCases(w);

        Assert.False(useCases.TrustServerKey(id, new SourceException(FailureReason.Timeout)));
        Assert.True(useCases.TrustServerKey(id, new SourceException(FailureReason.HostKeyChanged, trustFingerprint: "ssh-rsa NEW")));
        Assert.Equal("ssh-rsa NEW", w.Sources.Get(id)!.Extra(ExtraKeys.HostKey));
        Assert.True(open.Disposed);
        Assert.NotSame(open, w.FileSystems.Get(w.Sources.Get(id)!));
    }

    [Theory]
    [InlineData(FailureReason.HostKeyChanged, "OLD", TrustPromptKind.HostKeyChanged)]
    [InlineData(FailureReason.UntrustedCertificate, "OLD", TrustPromptKind.CertificateChanged)]
    [InlineData(FailureReason.UntrustedCertificate, null, TrustPromptKind.NewCertificate)]
    [InlineData(FailureReason.Timeout, "OLD", null)] // nothing to trust
    public void TrustPromptNamesWhatChanged(FailureReason reason, string? onRecord, TrustPromptKind? kind)
    {
        var key = reason == FailureReason.HostKeyChanged ? ExtraKeys.HostKey : ExtraKeys.CertPin;
        var source = new Source { Type = SourceType.WebDav, Host = "nas" }.WithExtra(key, onRecord ?? "");
        var prompt = TrustPrompt.Of(source, new SourceException(reason, trustFingerprint: "NEW"));
        Assert.Equal(kind is { } k ? new TrustPrompt(k, "NEW", onRecord) : null, prompt);
    }
}
