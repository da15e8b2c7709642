using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using OSViewer.App.Views;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.App.UI;

/// <summary>
/// One entry of a listed folder as the browser shows it (template in FileRow.xaml): its icon, or the
/// thumbnail once one exists, its name, size and date, and how far it was played.
/// </summary>
public sealed class FileRow : INotifyPropertyChanged
{
    /// <summary>Twice the widest lead column, so the picture stays sharp at 200% scaling.</summary>
    private const int ThumbnailPixels = 144;

    private PlaybackProgress? _progress;
    private ThumbnailFile? _thumbnailFile;

    public FileRow(FileEntry entry, PlaybackProgress? progress, ThumbnailFile? thumbnail)
    {
        Entry = entry;
        _progress = progress;
        SetThumbnail(thumbnail);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public FileEntry Entry { get; }

    public string Name => Entry.Name;

    /// <summary>Size and date, each left out when unknown; a folder shows neither.</summary>
    public string Detail => string.Join("  ·  ",
        new[] { Format.Size(Entry.Size), Format.Date(Entry.Modified) }.Where(s => s.Length > 0));

    public Geometry Icon => Icons.Of(Entry.Kind);

    public Visibility IconVisibility => HasThumbnail ? Visibility.Collapsed : Visibility.Visible;

    public ImageSource? Thumbnail { get; private set; }

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>The played fraction, 0–1.</summary>
    public double Progress => _progress?.Fraction ?? 0;

    public Visibility ProgressVisibility => Progress > 0 ? Visibility.Visible : Visibility.Collapsed;

    public void SetProgress(PlaybackProgress? progress)
    {
        _progress = progress;
        Changed(nameof(Progress), nameof(ProgressVisibility));
    }

    /// <summary>Null removes the picture. The same file with the same stamp is not read again.</summary>
    public void SetThumbnail(ThumbnailFile? thumbnail)
    {
        if (thumbnail == _thumbnailFile) return;
        _thumbnailFile = thumbnail;
        Thumbnail = thumbnail is null ? null : Load(thumbnail.Path);
        Changed(nameof(Thumbnail), nameof(HasThumbnail), nameof(IconVisibility));
    }

    private static BitmapImage? Load(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // Read whole at once so the store can replace or remove the file afterwards; a new stamp
            // means new content under the same name, so no cached copy is used.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.DecodePixelWidth = ThumbnailPixels;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException
                                      or FormatException)
        {
            // Removed or half written meanwhile: the icon stays.
            return null;
        }
    }

    private void Changed(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
