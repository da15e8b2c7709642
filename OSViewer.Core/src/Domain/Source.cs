using System.Collections.Immutable;

namespace OSViewer.Core.Domain;

public static class SourceTypes
{
    /// <summary>The port each protocol conventionally serves on.</summary>
    public static int DefaultPort(this SourceType type) => type switch
    {
        SourceType.Smb => 445,
        SourceType.Sftp => 22,
        SourceType.Ftp => 21,
        SourceType.WebDav => 80,
        _ => 0,
    };

    /// <summary>Whether the protocol addresses a host at all.</summary>
    public static bool NeedsHost(this SourceType type) => type switch
    {
        SourceType.Smb or SourceType.Sftp or SourceType.Ftp
            or SourceType.WebDav => true,
        _ => false,
    };
}

/// <summary>
/// A media source the app can browse and play from, over one protocol
/// (local folder, SMB, SFTP, FTP, or WebDAV).
///
/// <see cref="Extras"/> carries protocol-specific options as plain string keys.
/// </summary>
public sealed record Source
{
    /// <summary>Id used for the built-in local-folder source.</summary>
    public const long LocalId = -1;

    /// <summary>
    /// The synthetic <see cref="Id"/> a network share found by discovery gets, keyed on its
    /// server address and share name so it stays the same across scans. Negative, so it can
    /// never collide with a database id.
    /// </summary>
    public static long DiscoveredId(string key) => -(1000L + (StableHash(key) & 0x7FFFFFFF));

    /// <summary>
    /// A hash stable across runs and platforms, unlike <see cref="string.GetHashCode()"/>,
    /// whose seed is per-process. Used wherever an identity must survive a restart.
    /// </summary>
    public static int StableHash(string s)
    {
        // Overflow wraps rather than throwing even in a checked build, and DiscoveredId masks the
        // sign bit, so discovered ids run from −1000 down, always below LocalId.
        unchecked
        {
            var h = 0;
            // Example: "ab" hashes to 97 × 31 + 98 = 3105, using only char codes, so no culture or
            // process seed is involved.
            foreach (var c in s) h = h * 31 + c;
            return h;
        }
    }

    public long Id { get; init; }
    public required SourceType Type { get; init; }
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Path { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    /// <summary>
    /// The sorted dictionary compares by reference, so equality below walks its entries instead.
    /// </summary>
    public ImmutableSortedDictionary<string, string> Extras { get; init; } = ImmutableSortedDictionary<string, string>.Empty;

    /// <summary>
    /// Only the exact lowercase "true" counts.
    /// </summary>
    public bool Secure => Extra("secure") == "true";
    /// <summary>
    /// An explicit Port always wins; a secure WebDAV source defaults to 443, and Local resolves to
    /// 0.
    /// </summary>
    public int EffectivePort => Port > 0 ? Port
        : Type == SourceType.WebDav && Secure ? 443
        : Type.DefaultPort();
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(Host) ? Type.ToString() : Host) : Name;
    /// <summary>
    /// Id 0 marks a draft, −1 the local source and −1000 or less a discovered share.
    /// </summary>
    public bool IsSaved => Id > 0;

    /// <summary>A network share found by discovery but not saved.</summary>
    public bool IsDiscovered => Id < LocalId;

    /// <summary>This source as an unsaved copy: the same settings without an id.</summary>
    public Source AsDraft() => this with { Id = 0 };

    public static readonly Source Local = new() { Id = LocalId, Type = SourceType.Local };

    /// <summary>
    /// An empty stored value reads as absent, as WithExtra never keeps one.
    /// </summary>
    public string? Extra(string key) => Extras.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    public Source WithExtra(string key, string value)
        => this with { Extras = string.IsNullOrEmpty(value) ? Extras.Remove(key) : Extras.SetItem(key, value) };

    /// <summary>Whether <paramref name="other"/> addresses the same server. WebDAV compares scheme and port too.</summary>
    public bool IsSameServer(Source other) => Type == other.Type
        && ServerAddress == other.ServerAddress && Secure == other.Secure;

    /// <summary>The netloc a connection would address: lowercased, WebDAV scheme-qualified and default-port-resolved.</summary>
    private (string Host, int Port) ServerAddress
    {
        get
        {
            if (Type != SourceType.WebDav) return (Host.Trim().ToLowerInvariant(), EffectivePort);

            // A scheme written in Host decides the port it implies.
            var host = Host.Trim();
            var scheme = host.IndexOf("://", StringComparison.Ordinal);
            var secure = scheme >= 0 && host[..scheme].Equals("https", StringComparison.OrdinalIgnoreCase);
            host = scheme >= 0 ? host[(scheme + 3)..] : host;

            // host[:port] split off the path, and past any user-info so an "@" in the
            // credentials doesn't count as the separator.
            var slash = host.IndexOf('/');
            var netloc = slash >= 0 ? host[..slash] : host;
            var at = netloc.LastIndexOf('@');
            if (at >= 0) netloc = netloc[(at + 1)..];
            var colon = netloc.LastIndexOf(':');
            // A bare IPv6 host has colons of its own; ']' follows the last of those.
            if (colon <= netloc.LastIndexOf(']')) colon = -1;
            // A non-numeric tail after the colon yields no inline port.
            var inline = colon >= 0 && int.TryParse(netloc[(colon + 1)..], out var p) ? p : (int?)null;

            // A port the scheme implies doesn't distinguish anything.
            var implied = secure ? 443 : 80;
            var inlinePort = inline is { } q && q != implied ? q : (int?)null;

            return (netloc[..(colon < 0 ? netloc.Length : colon)].ToLowerInvariant(),
                    Port > 0 ? Port : inlinePort ?? EffectivePort);
        }
    }

    /// <summary>
    /// Whether an open connection to <paramref name="old"/> can be swapped for this source
    /// rather than torn down and rebuilt. Only the name and the stored host key and
    /// certificate record may differ.
    /// </summary>
    public bool ReusesConnectionOf(Source old)
    {
        string[] preservable = ["hostKey", "certSeen"];
        // Id stays in the comparison, so two different saved sources never share a connection.
        var current = this with { Name = "", Extras = Extras.RemoveRange(preservable) };
        var previous = old with { Name = "", Extras = old.Extras.RemoveRange(preservable) };
        if (!current.ConnectionEquals(previous)) return false;

        // A known host key may only stay the same or be upgraded.
        var oldKey = HostKey.Parse(old.Extra("hostKey"));
        var newKey = HostKey.Parse(Extra("hostKey"));
        // Reuse is refused when a known key is removed or replaced by one that does not upgrade
        // it.
        return oldKey == newKey || oldKey is null || newKey?.Upgrades(oldKey) == true;
    }

    private bool ConnectionEquals(Source o)
        => Id == o.Id && Type == o.Type && Host == o.Host && Port == o.Port
        && Path == o.Path && Username == o.Username && Password == o.Password
        && Extras.Count == o.Extras.Count
        && Extras.All(kv => o.Extras.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>
    /// Replaces the record's generated equality so Extras compare by content; Password is compared
    /// too.
    /// </summary>
    public bool Equals(Source? other) => other is not null && Name == other.Name && ConnectionEquals(other);

    /// <summary>
    /// Password and Extras are left out, which keeps equal sources hashing equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Type, Host, Port, Path, Username, Name);
}
