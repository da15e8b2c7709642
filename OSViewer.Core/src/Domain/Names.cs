namespace OSViewer.Core.Domain;

public static class Names
{
    /// <summary>The lower-case extension without its dot, or "" when there is none: "a.tar.gz" gives "gz".</summary>
    public static string Extension(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot < 0 ? "" : name[(dot + 1)..].ToLowerInvariant();
    }
}
