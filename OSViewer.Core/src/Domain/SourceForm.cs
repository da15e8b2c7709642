using System.Collections.Immutable;

namespace OSViewer.Core.Domain;

/// <summary>A pinned identity for one server. The key is the Extras key the value
/// is stored under — "hostKey" for SSH fingerprints, "certPin" for TLS certificate
/// digests.</summary>
public sealed record TrustedKey(Source Server, string Key, string Value);

/// <summary>
/// The connect screen's fields as entered, before any protocol convention is
/// imposed on them. <see cref="ToSource"/> turns that input into the single
/// structure every driver reads, accepting a pasted address with inline
/// credentials as well as the separate fields.
/// </summary>
public sealed record SourceForm(
    SourceType Type,
    string Host,
    string Name = "",
    int Port = 0,
    string Path = "",
    string Username = "",
    string Password = "",
    string Domain = "",
    bool Https = false,
    string? Encoding = null)
{
    /// <summary>The Extras each transport owns. <see cref="ToSource"/> clears
    /// them all and writes back from the typed form, so a transport the user
    /// switches away from leaves none of its settings behind and turning a
    /// toggle off removes it rather than keeping the stored "false".</summary>
    private static readonly string[] TypeExtras = ["domain", "secure", "encoding"];

    /// <summary>What pins a server as THE server — its host key, certificate and
    /// what was seen of it. These describe one endpoint, not a setting the user
    /// chose, so none of them survive a change of server: a pin written for one
    /// server would otherwise follow onto another.</summary>
    private static readonly string[] ServerIdentity = ["hostKey", "certPin", "certSeen"];

    public Source ToSource(Source? original, IEnumerable<TrustedKey>? trusted = null)
    {
        var port = Port;
        var path = Path.Trim();
        string? user = Username.Trim();
        var pass = Password;
        // Only WebDAV has a secure setting; HTTPS ticked on any other type is dropped.
        var secure = Type == SourceType.WebDav && Https;

        // What the user typed is a plain endpoint plus whatever credentials they
        // had pasted along: FTP URLs, SFTP sign-on commands and WebDAV addresses
        // carry them inline, and none of those are part of the endpoint itself.
        var raw = Host.Trim();
        var schemeAt = raw.IndexOf("://", StringComparison.Ordinal);
        var declared = schemeAt >= 0 ? raw[..schemeAt].ToLowerInvariant() : "";
        var authority = schemeAt >= 0 ? raw[(schemeAt + 3)..] : raw;
        var authorityEnd = authority.IndexOf('/');
        var endpoint = authorityEnd >= 0 ? authority[..authorityEnd] : authority;
        if (endpoint.Contains('@'))
        {
            // The last '@' before the first slash ends the credentials, so an unescaped '@' in a
            // password stays in it. For example, "bob:p@ss@nas/dir" gives "bob:p@ss" and
            // "nas/dir".
            var credentials = endpoint[..endpoint.LastIndexOf('@')];
            authority = authority[(credentials.Length + 1)..];

            // The first colon splits user from password, so a colon in the password survives.
            var colon = credentials.IndexOf(':');
            // Typed fields win; pasted credentials only fill the fields left blank.
            if (user.Length == 0) user = Decode(colon >= 0 ? credentials[..colon] : credentials);
            if (pass.Length == 0 && colon >= 0) pass = Decode(credentials[(colon + 1)..]);
        }

        string host;
        // Any scheme typed for a non-WebDAV type is dropped; only the authority is used.
        if (Type == SourceType.WebDav && declared.Length > 0)
        {
            // An explicit scheme is kept, raised to https when HTTPS is
            // switched on ...
            secure = Https || declared == "https";
            host = $"{(secure ? "https" : declared)}://{authority}";
        }
        else if (Type == SourceType.WebDav)
        {
            // ... and without one, the address the user typed is taken whole.
            host = authority;
        }
        else
        {
            // A URL into the file tree: the server is what comes before the
            // first slash, the rest is the path unless one was typed.
            var slash = authority.IndexOf('/');
            host = slash >= 0 ? authority[..slash] : authority;
            var rest = slash >= 0 ? authority[(slash + 1)..].TrimEnd('/') : "";
            // Trailing slashes are trimmed, so "nas/media/" gives the path "/media".
            if (path.Length == 0 && rest.Length > 0) path = "/" + rest;
        }

        // The driver treats `Host` as the server name and dials `Port` separately,
        // so a port written into the host would mean "connect to a host called
        // server:2121". Split it here, rather than in each driver.
        if (!host.Contains('/') && SplitPort(host) is (string name, int dialed))
        {
            host = name;
            if (port <= 0) port = dialed;
        }

        // Extras start from the original row, without the transport settings
        // the form writes back below.
        var extras = (original?.Extras ?? Source.Local.Extras).RemoveRange(TypeExtras);
        if (Type == SourceType.Smb && !string.IsNullOrWhiteSpace(Domain))
            extras = extras.SetItem("domain", Domain.Trim());
        // Secure is written only when on, so switching it off leaves no key behind.
        if (secure) extras = extras.SetItem("secure", "true");
        if (Type == SourceType.Ftp && Encoding != null)
            extras = extras.SetItem("encoding", Encoding);

        var source = new Source
        {
            // Editing a server keeps its row; a new one starts at 0.
            Id = original?.Id ?? 0,
            Type = Type,
            Name = Name.Trim(),
            Host = host,
            Port = port,
            Path = path,
            Username = user,
            Password = pass,
            Extras = extras,
        };

        // Staying with the same server keeps what made it that server, so
        // saving an unrelated change cannot discard a pin.
        var sameServer = original is not null && original.IsSameServer(source);

        if (original is not null && !sameServer)
            extras = extras.RemoveRange(ServerIdentity);

        // Pins and opt-outs the user trusted for this server are applied on top.
        foreach (var (server, entryKey, value) in trusted ?? [])
            if (server.IsSameServer(source))
                extras = extras.SetItem(entryKey, value);

        // A blank password on an unchanged server means "keep it": the form cannot
        // tell a deliberate clear from one that does not know. Anywhere else the
        // empty field is taken as typed.
        var samePassword = pass.Length == 0 && original is not null && sameServer;

        // samePassword is only true when original is set.
        return source with { Password = samePassword ? original!.Password : pass, Extras = extras };
    }

    /// <summary>Splits "name:port" into its two halves, for host fields that carry
    /// a port. Returns null for anything that is not unambiguously that — a bare
    /// name, or an IPv6 literal, which has colons of its own.</summary>
    private static (string Host, int Port)? SplitPort(string host)
    {
        // Exactly one colon is required; an IPv6 literal has several, so it is left whole.
        if (host.Count(c => c == ':') != 1) return null;
        var colon = host.IndexOf(':');
        var port = host[(colon + 1)..];
        // "host:0", "host:99999" and "host:abc" are not split and stay as typed.
        if (!int.TryParse(port, out var number) || number is < 1 or > 65535) return null;
        var hostname = host[..colon];
        return hostname.Length > 0 ? (hostname, number) : null;
    }

    private static string Decode(string value)
    {
        // A value that fails to unescape is kept exactly as typed.
        try { return Uri.UnescapeDataString(value); }
        catch (UriFormatException) { return value; }
    }
}
