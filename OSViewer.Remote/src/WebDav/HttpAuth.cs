using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace OSViewer.Remote.WebDav;

/// <summary>HTTP <c>WWW-Authenticate</c> based authentication</summary>
/// <remarks>
/// Basic credentials are sent preemptively, the way client libraries do for
/// a known WebDav share. A Digest challenge is answered once on a
/// 401 response and then kept for the following requests; a stale nonce is
/// answered the same way
/// </remarks>
internal sealed class HttpAuth(string username, string password)
{
    /// <summary>
    /// Guards _digest and _nonceCount so a challenge and its count are always read and replaced
    /// together.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>The digest challenge answered on a 401 response</summary>
    private DigestChallenge? _digest;
    private int _nonceCount;
    public bool HasCredentials => !string.IsNullOrWhiteSpace(username);

    /// <summary>The <c>Authorization</c> value for this request, or null without credentials</summary>
    public AuthenticationHeaderValue? HeaderFor(HttpMethod method, Uri uri)
    {
        if (!HasCredentials)
            return null;

        DigestChallenge? challenge;
        int            count;
        lock (_lock)
        {
            // Both values are taken in one lock, so a concurrent Accept cannot pair a new nonce
            // with the old count.
            challenge  = _digest;
            // Every request on one nonce gets its own count; the first after Accept sends 1,
            // because Accept resets it to 0.
            count      = challenge == null ? 0 : ++_nonceCount;
        }
        // Once a digest is kept, it is never cleared again, so Basic is not sent again by this
        // instance.
        if (challenge == null)
            return new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

        return new AuthenticationHeaderValue("Digest",
            challenge.Respond(username, password, method.Method, uri.PathAndQuery, count));
    }

    /// <summary>Remembers a digest challenge, returns false when the response offers no usable one</summary>
    /// <remarks>
    /// A rejected digest answer is not offered another time: the server has
    /// said what it accepts, so a second failure ends the exchange (unless
    /// the nonce is stale and a new challenge came along)
    /// </remarks>
    public bool Accept(HttpResponseMessage response, bool sentDigest)
    {
        if (!HasCredentials)
            return false;

        foreach (var challenge in response.Headers.WwwAuthenticate)
        {
            // Basic and other schemes are skipped; Basic already went out with the request.
            if (!challenge.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase)
                || challenge.Parameter == null)
                continue;

            var digest = DigestChallenge.Parse(challenge.Parameter);
            if (digest == null)
                continue;
            // A rejected digest answer with stale unset ends the exchange; stale=true means only
            // the nonce expired, so the new challenge is taken.
            if (sentDigest && !digest.Stale)
                return false;

            lock (_lock)
            {
                _digest      = digest;
                _nonceCount   = 0;
            }
            // Only the first usable Digest challenge is taken, and later ones in the header are
            // ignored.
            return true;
        }
        return false;
    }

    /// <summary>
    /// A <c>WWW-Authenticate: Digest</c> challenge as defined in
    /// RFC 7616 (which obsoletes RFC 2617). qop=auth and the
    /// MD5/SHA-256 algorithms and their -sess variants are handled,
    /// the rest is not handled at all
    /// </summary>
    internal sealed record DigestChallenge(string Realm, string Nonce, string? Opaque,
        string Algorithm, bool Qop, bool Stale)
    {
        public static DigestChallenge? Parse(string parameter)
        {
            var parts = Parameters(parameter);
            if (!parts.TryGetValue("nonce", out var nonce))
                return null;

            // When algorithm is absent, MD5 is used, as the RFC sets.
            var algorithm = parts.GetValueOrDefault("algorithm") ?? "MD5";
            if (HashOf(algorithm) == null)
                return null;

            var qop     = parts.GetValueOrDefault("qop");
            // qop may list several options, e.g. "auth,auth-int", and auth is picked whenever it
            // is listed.
            var hasAuth = qop?.Split(',').Any(q => q.Trim()
                .Equals("auth", StringComparison.OrdinalIgnoreCase)) == true;
            // qop=auth-int needs a body digest, which WebDav does not do
            if (qop != null && !hasAuth)
                return null;

            // A missing realm becomes ""; stale counts only when it is "true", in any case.
            return new DigestChallenge(parts.GetValueOrDefault("realm") ?? "", nonce,
                parts.GetValueOrDefault("opaque"), algorithm, hasAuth,
                string.Equals(parts.GetValueOrDefault("stale"), "true", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>The <c>Authorization</c> value for one request</summary>
        /// <remarks>
        /// <paramref name="clientNonce"/> is for the tests, live use makes a
        /// random one for every response
        /// </remarks>
        public string Respond(string username, string password, string method, string uri,
            int count, string? clientNonce = null)
        {
            var hash = HashOf(Algorithm)!;
            // 8 random bytes give a 16 character lowercase hex cnonce.
            var cnonce = clientNonce ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            // nc is 8 lowercase hex digits, e.g. count 10 gives "0000000a".
            var nc = count.ToString("x8");

            var a1 = hash($"{username}:{Realm}:{password}");
            // The -sess variants fold nonce and cnonce into A1, so A1 changes with every cnonce.
            if (Algorithm.EndsWith("-sess", StringComparison.OrdinalIgnoreCase))
                a1 = hash($"{a1}:{Nonce}:{cnonce}");
            var a2 = hash(method + ":" + uri);

            // Without qop, the response leaves out nc and cnonce, and the header does too.
            var response = Qop
                ? hash($"{a1}:{Nonce}:{nc}:{cnonce}:auth:{a2}")
                : hash($"{a1}:{Nonce}:{a2}");

            var header = new StringBuilder()
                .Append($"username=\"{Quote(username)}\", realm=\"{Quote(Realm)}\", nonce=\"{Quote(Nonce)}\", ")
                .Append($"uri=\"{Quote(uri)}\", algorithm={Algorithm}, response=\"{response}\"");
            if (Qop)
                header.Append($", qop=auth, nc={nc}, cnonce=\"{cnonce}\"");
            if (Opaque != null)
                header.Append($", opaque=\"{Quote(Opaque)}\"");

            return header.ToString();
        }
        /// <summary>The digest function for an algorithm or null for one not handled</summary>
        private static Func<string, string>? HashOf(string algorithm)
        {
            // Upper-cased so "md5-sess" matches as well; the header still sends the server's own
            // spelling.
            switch (algorithm.ToUpperInvariant())
            {
                case "MD5" or "MD5-SESS":
                    return s => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
                case "SHA-256" or "SHA-256-SESS":
                    return s => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
                default:
                    return null;
            }
        }
        private static string Quote(string value)
            => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        /// <summary>The comma separated <c>name=value</c> / <c>name="value"</c> parameters of a challenge</summary>
        internal static Dictionary<string, string> Parameters(string parameter)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var i      = 0;
            while (i < parameter.Length)
            {
                // skip the separators and the spaces around them
                while (i < parameter.Length && (parameter[i] == ',' || char.IsWhiteSpace(parameter[i])))
                    i++;

                // A name runs up to the next '='; with no '=' left, the trailing text is dropped.
                var equals = parameter.IndexOf('=', i);
                if (equals < 0)
                    break;
                var name = parameter[i..equals].Trim();
                i        = equals + 1;
                // an empty value is valid, opaque="" and the like
                while (i < parameter.Length && char.IsWhiteSpace(parameter[i]))
                    i++;

                var value = new StringBuilder();
                if (i < parameter.Length && parameter[i] == '"')
                {
                    i++;
                    while (i < parameter.Length && parameter[i] != '"')
                    {
                        // A backslash takes the next character literally; a backslash at the very
                        // end is kept as it is.
                        if (parameter[i] == '\\' && i + 1 < parameter.Length)
                            i++;
                        value.Append(parameter[i++]);
                    }
                    // Steps over the closing quote; an unterminated value ends the loop, since i
                    // is then past the end.
                    i++;
                }
                else
                {
                    while (i < parameter.Length && parameter[i] != ',')
                        value.Append(parameter[i++]);
                }
                // An empty name, as in "=x", is dropped; a repeated name keeps its last value.
                if (name.Length > 0)
                    result[name] = value.ToString().Trim();
            }
            return result;
        }
    }
}
