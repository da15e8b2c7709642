/*
 * Classifies a file name as a MediaKind. It first looks the extension up in a case-insensitive
 * table built once from per-kind groups, then falls back to the MIME type's prefix.
 */
namespace OSViewer.Core.Domain;

public static class MediaKinds
{
    /// <summary>
    /// Also feeds the Subtitle group below; being declared first, it is initialized before Build
    /// reads it.
    /// </summary>
    public static readonly IReadOnlySet<string> SubtitleExtensions =
        new HashSet<string>(["smi", "sami", "srt", "ass", "ssa", "vtt"], StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, MediaKind> ByExtension = Build(
        (MediaKind.Video, ["mp4", "m4v", "mkv", "avi", "mov", "wmv", "flv", "webm", "mpg", "mpeg", "ts", "m2ts", "mts", "3gp", "ogv", "vob", "asf", "rm", "rmvb", "divx"]),
        (MediaKind.Audio, ["mp3", "flac", "wav", "aac", "m4a", "ogg", "oga", "opus", "wma", "ape", "aiff", "aif", "mka", "alac"]),
        (MediaKind.Image, ["jpg", "jpeg", "png", "gif", "bmp", "webp", "tif", "tiff", "heic", "heif", "avif", "ico"]),
        (MediaKind.Document, ["pdf"]),
        (MediaKind.Text, ["txt", "log", "md", "json", "xml", "csv", "ini", "cfg", "nfo"]),
        (MediaKind.Subtitle, [.. SubtitleExtensions]));

    /// <summary>
    /// The kind by extension first, then by MIME type (DLNA titles carry no extension). Unknown is
    /// Other, never Folder.
    /// </summary>
    public static MediaKind Of(string name, string? mimeType = null)
    {
        // The lookup ignores case, so "CLIP.MKV" is Video.
        if (ByExtension.TryGetValue(Names.Extension(name), out var kind)) return kind;
        // Lowercased so "Video/MP4" matches; a null MIME type becomes empty and ends as Other.
        var mime = mimeType?.ToLowerInvariant() ?? "";
        return mime.StartsWith("video/") ? MediaKind.Video
            : mime.StartsWith("audio/") ? MediaKind.Audio
            : mime.StartsWith("image/") ? MediaKind.Image
            : mime.StartsWith("application/pdf") ? MediaKind.Document
            : mime.StartsWith("text/") ? MediaKind.Text
            : MediaKind.Other;
    }

    /// <summary>Whether the player plays this kind: video and audio only.</summary>
    public static bool IsPlayable(MediaKind kind) => kind is MediaKind.Video or MediaKind.Audio;

    private static Dictionary<string, MediaKind> Build(params (MediaKind Kind, string[] Extensions)[] groups)
    {
        var map = new Dictionary<string, MediaKind>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, extensions) in groups)
            foreach (var extension in extensions) map[extension] = kind;
        return map;
    }
}
