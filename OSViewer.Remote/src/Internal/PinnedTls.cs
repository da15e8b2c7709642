using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using OSViewer.Core.Domain;

namespace OSViewer.Remote.Internal;

/// <summary>
/// A certificate the system does not trust is accepted only when its digest matches the stored pin; with no pin stored it is rejected too, not trusted on first sight — trusting the first cert would make the pin pointless against an attacker already present at the step that establishes it.
/// </summary>
internal sealed class PinnedTls
{
    private readonly string? _pinnedSha256;
    private readonly Action<string>? _onSystemTrusted;
    /// <summary>
    /// Volatile because the validation callback and the later Untrusted call may run on different
    /// threads.
    /// </summary>
    private volatile string? _rejected;

    /// <summary>
    /// <paramref name="onSystemTrusted"/> fires when the system already trusts a certificate whose digest differs from the pin, so the caller can store that digest as the pin.
    /// </summary>
    public PinnedTls(string? pinnedSha256, Action<string>? onSystemTrusted = null)
    {
        _pinnedSha256 = pinnedSha256;
        _onSystemTrusted = onSystemTrusted;
    }

    public bool Validate(X509Certificate certificate, SslPolicyErrors errors)
    {
        if (certificate == null) return false;

        // The digest covers the raw DER of the presented certificate only, not the chain.
        var presented = Sha256(certificate.GetRawCertData());

        if (errors == SslPolicyErrors.None)
        {
            // Report a leaf that the platform store already trusts, so the pin is captured automatically.
            if (!string.Equals(presented, _pinnedSha256, StringComparison.OrdinalIgnoreCase))
                _onSystemTrusted?.Invoke(presented);
            return true;
        }

        // With no pin, nothing matches here, so every untrusted certificate is rejected.
        if (string.Equals(presented, _pinnedSha256, StringComparison.OrdinalIgnoreCase))
            return true;

        // Remember what was presented so the exception can explain it — there is no other way to hand data back out of a callback that returns false.
        _rejected = presented;
        return false;
    }

    public SourceException? Untrusted(Exception cause)
    {
        // Exchange reads and clears in one step, so a rejected digest is reported once and cannot
        // attach itself to a later, unrelated failure.
        var presented = Interlocked.Exchange(ref _rejected, null);
        return presented == null
            ? null
            : new SourceException(FailureReason.UntrustedCertificate, cause: cause, trustFingerprint: presented);
    }

    /// <summary>Colon-separated uppercase, the form shown to the user and keyed in Settings.</summary>
    public static string Sha256(byte[] der) =>
        string.Join(':', SHA256.HashData(der).Select(b => b.ToString("X2")));
}
