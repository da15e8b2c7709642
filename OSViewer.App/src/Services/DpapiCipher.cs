using System;
using System.Security.Cryptography;
using System.Text;
using OSViewer.Core.Ports;

namespace OSViewer.App.Services;

/// <summary>Per-user protection; also weaker than a passphrase against other
/// software running as the same user — documented, not treated as a secret
/// keeper against them.</summary>
public sealed class DpapiCipher : ICredentialCipher
{
    private const string Prefix = "dpapi:";
    /// <summary>
    /// These bytes must stay identical. If they change, every stored value fails to unprotect and
    /// Decrypt returns "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OSViewer credential v1");

    public string Encrypt(string plain)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(bytes);
    }

    public string Decrypt(string stored)
    {
        // A value without the prefix is returned unchanged and treated as plain text.
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal)) return stored;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored[Prefix.Length..]), Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // A blob from another user or machine, or corrupt base64, decrypts to an empty string
            // instead of throwing.
            return "";
        }
    }
}
