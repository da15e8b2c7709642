/*
 * Maps media kinds and source types to icon geometries stored in the application resources under
 * keys "Icon." plus a name.
 */
using System.Windows;
using System.Windows.Media;
using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

/// <summary>Maps domain types to the geometries in Icons.xaml.</summary>
public static class Icons
{
    /// <summary>
    /// FindResource throws when no resource has the key, so each name must exist in the resources.
    /// </summary>
    private static Geometry Get(string name) => (Geometry)Application.Current.FindResource("Icon." + name);

    /// <summary>
    /// Media kinds not listed here show the generic "file" icon.
    /// </summary>
    public static Geometry Of(MediaKind kind) => Get(kind switch
    {
        MediaKind.Folder => "folder",
        MediaKind.Video => "movie",
        MediaKind.Audio => "music",
        MediaKind.Image => "image",
        MediaKind.Document => "pdf",
        MediaKind.Text => "text",
        MediaKind.Subtitle => "subtitles",
        _ => "file"
    });

    /// <summary>
    /// Local and Smb share one icon; any type not listed falls back to "folder".
    /// </summary>
    public static Geometry Of(SourceType type) => Get(type switch
    {
        SourceType.Local => "computer",
        SourceType.Smb => "computer",
        SourceType.Sftp => "server",
        SourceType.WebDav => "router",
        SourceType.Http => "globe",
        SourceType.Dlna => "cast",
        _ => "folder"
    });

    /// <summary>A geometry by icon name, for example "player.play".</summary>
    public static Geometry Named(string name) => Get(name);
}
