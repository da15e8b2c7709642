namespace OSViewer.Core.Domain;

/// <summary>
/// Identifies an SSH host by a key TYPE plus a FINGERPRINT. Entries written
/// before the type was recorded carry <see cref="Type"/>==null and match on
/// fingerprint alone.
/// </summary>
public sealed record HostKey(string? Type, string Fingerprint)
{
    /// <summary>True when <paramref name="other"/> is this host: fingerprints
    /// equal and, where this side recorded one, types equal.</summary>
    public bool Matches(HostKey other) =>
        Fingerprint == other.Fingerprint && (Type == null || Type == other.Type);

    /// <summary>True when this key is the same fingerprint as a legacy pin that
    /// recorded no type, now with its type known.</summary>
    public bool Upgrades(HostKey legacy) =>
        legacy.Type == null && Type != null && Fingerprint == legacy.Fingerprint;

    /// <summary>The stored "type fingerprint" form, or the bare fingerprint when
    /// no type is recorded.</summary>
    public override string ToString() => Type == null ? Fingerprint : $"{Type} {Fingerprint}";

    /// <summary>Parses a stored "type fingerprint" pin; accepts the legacy
    /// fingerprint-only form.</summary>
    public static HostKey? Parse(string? stored)
    {
        // Blank or whitespace-only input yields no key rather than one with an empty fingerprint.
        if (string.IsNullOrWhiteSpace(stored)) return null;
        // Only the first space separates, so the type never holds a space and everything after it
        // is the fingerprint, matching what ToString writes.
        var space = stored.IndexOf(' ');
        return space < 0
            ? new HostKey(null, stored)
            : new HostKey(stored[..space], stored[(space + 1)..]);
    }
}
