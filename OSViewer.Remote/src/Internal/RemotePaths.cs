namespace OSViewer.Remote.Internal;

/// <summary>
/// The normalisation runs client-side rather than trusting the server's canonical form, so a hostile listing cannot escape the chosen root through `..` or duplicate slashes even against a backend that trusts its clients.
/// </summary>
internal static class RemotePaths
{
    /// <summary>
    /// Always rooted at "/", not the input's shape: callers are shown a path pasted by the user, and both FTP and SFTP treat an unqualified one relative to the login directory instead.
    /// </summary>
    public static string Normalize(string path)
    {
        var parts = new List<string>();
        // Backslashes are folded first because FTP servers are Windows-era and SMB displays them; left unfolded a "/a\\..\\b" would split on one separator only and walk past the traversal check.
        foreach (var part in path.Replace('\\', '/').Split('/'))
        {
            switch (part)
            {
                // Empty segments from leading, doubled or trailing slashes are dropped, and so is
                // ".".
                case "" or ".":
                    continue;
                case "..":
                    // A ".." at the root is discarded, so "/../../etc" becomes "/etc" and can
                    // never climb above "/".
                    if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                    continue;
                default:
                    parts.Add(part);
                    continue;
            }
        }
        // Empty input and "/" both give "/". The result never ends with a slash unless it is the
        // root.
        return "/" + string.Join('/', parts);
    }

    /// <summary>
    /// FTP's joiner exists because concatenating without a separator produced "/videos" + "movie.mp4" = "/videosmovie.mp4" and the folder became unreachable through its own listing link.
    /// </summary>
    public static string Join(string parent, string name) =>
        parent.EndsWith('/') ? parent + name : parent + "/" + name;

    /// <summary>The UI crumb row needs these without re-splitting the string the caller typed.</summary>
    public static IReadOnlyList<string> Segments(string path) =>
        Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
}
