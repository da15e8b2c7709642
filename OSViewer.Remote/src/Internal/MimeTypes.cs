using System.Text.RegularExpressions;

namespace OSViewer.Remote.Internal;

/// <summary>
/// A server-supplied type is remote input that later becomes part of a streamed response header, and CR/LF there is a response-splitting bug — hence the two layers rather than the allowlist alone.
/// </summary>
internal static partial class MimeTypes
{
    /// <summary>
    /// Only letters, digits, '.', '+' and '-' around exactly one slash, so CR, LF, spaces and
    /// quotes can never pass.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9.+-]+/[a-z0-9.+-]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Shape();

    /// <summary>
    /// Well-shaped, allowlisted types only, lower-cased and without parameters.
    /// </summary>
    /// <returns>null when the value is rejected.</returns>
    public static string? Sanitize(string? value)
    {
        if (value == null) return null;
        int semi = value.IndexOf(';');
        // Parameters are dropped: "Video/MP4; codecs=avc1" becomes "video/mp4".
        string head = (semi >= 0 ? value[..semi] : value).Trim().ToLowerInvariant();
        // The length and emptiness checks run before the regex is applied.
        if (head.Length > 128 || head.Length == 0 || !Shape().IsMatch(head)) return null;
        int slash = head.IndexOf('/');
        // The regex match guarantees exactly one slash, so both halves are non-empty.
        string kind = head[..slash], sub = head[(slash + 1)..];
        bool ok = kind switch
        {
            "video" => Video.Contains(sub),
            "audio" => Audio.Contains(sub),
            "image" => true,
            "application" => sub == "pdf",
            "text" => sub == "plain",
            _ => false,
        };
        return ok ? head : null;
    }

    /// <summary>
    /// Ordinal comparison is enough because the subtype is already lower-cased.
    /// </summary>
    private static readonly HashSet<string> Video = new(StringComparer.Ordinal)
    {
        "mp4", "x-m4v", "x-matroska", "webm", "quicktime", "x-msvideo", "avi", "msvideo", "mpeg", "mpg", "x-mpeg",
        "mp2t", "vnd.dlna.mpeg-tts", "x-flv", "3gpp", "3gpp2", "x-ms-wmv", "x-ms-asf", "ogg", "x-ogm", "divx",
        "x-divx", "h264", "h265", "x-ms-video", "dvd", "x-mpeg2", "mpeg2", "x-matroska-3d",
    };

    private static readonly HashSet<string> Audio = new(StringComparer.Ordinal)
    {
        "mpeg", "mp3", "mpeg3", "x-mpeg", "mp4", "x-m4a", "m4a", "aac", "x-aac", "aacp", "flac", "x-flac",
        "ogg", "vorbis", "opus", "wav", "x-wav", "wave", "vnd.wave", "x-ms-wma", "webm", "l8", "l16", "l24",
        "aiff", "x-aiff", "ac3", "eac3", "vnd.dolby.dd-raw", "x-dsf", "x-dff", "dsf", "x-ape", "ape", "amr",
        "3gpp", "x-matroska", "x-musepack", "x-wavpack", "alac", "basic",
    };
}
