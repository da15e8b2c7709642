using OSViewer.App.UI;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.App.Views;

/// <summary>
/// What a viewer steps through: the folder of the opened file, the files of it the viewer shows,
/// and where the opened file sits among them.
/// </summary>
/// <param name="Directory">The folder's listing; for the image viewer, the selection it was given.</param>
/// <param name="Files">The files stepped through. Never empty: the opened file is there at least.</param>
/// <param name="VideoCount">How many of <paramref name="Files"/> are videos.</param>
public sealed record ViewerPlaylist(IReadOnlyList<FileEntry> Directory, IReadOnlyList<FileEntry> Files,
    int FileIndex, int VideoCount)
{
    /// <summary>A folder's entries as the source lists them. Getting the connection can block, so it
    /// runs off the calling thread.</summary>
    public static Task<IReadOnlyList<FileEntry>> ListRawAsync(IFileSystemProvider fileSystems, Source source,
        FileEntry directory, CancellationToken ct)
        => Task.Run(() => fileSystems.Get(source).ListAsync(directory, ct), ct);

    /// <summary>
    /// The files a viewer opened from a listing steps through: every file, whatever the browser
    /// filters, except hidden ones unless all files are shown, in the browser's order.
    /// </summary>
    public static IReadOnlyList<FileEntry> ForViewer(IReadOnlyList<FileEntry> raw, AppSettings settings)
        => FolderListing.Arrange([.. raw.Where(e => !e.IsDirectory && (settings.ShowAllFiles || !e.IsHidden))],
            settings.SortOrder, showAll: true);

    /// <summary>
    /// The image viewer's list: the images of <paramref name="selection"/>, or of the folder when
    /// none is given. A folder that cannot be listed is reported to <paramref name="onListError"/>
    /// and leaves the opened image on its own.
    /// </summary>
    public static async Task<ViewerPlaylist> LoadAsync(IFileSystemProvider fileSystems, ISettingsRepository settings,
        Source source, FileEntry directory, FileEntry file, IReadOnlyList<FileEntry>? selection,
        CancellationToken ct, Action<Exception> onListError)
    {
        if (selection is null)
        {
            try
            {
                selection = ForViewer(await ListRawAsync(fileSystems, source, directory, ct), settings.Settings);
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                onListError(e);
                selection = [file];
            }
        }
        return Of(selection, [.. selection.Where(e => e.Kind == MediaKind.Image)], file);
    }

    /// <summary>
    /// The player's queue: a video plays with the folder's other videos, an audio file with its other
    /// audio files, in name order. Hidden files are left out unless one is the file opened.
    /// </summary>
    public static async Task<ViewerPlaylist> LoadAsync(IFileSystemProvider fileSystems, Source source,
        FileEntry directory, FileEntry file, CancellationToken ct)
    {
        var listed = await ListRawAsync(fileSystems, source, directory, ct);
        var queue = FolderListing.Arrange(
            [.. listed.Where(e => !e.IsDirectory && e.Kind == file.Kind && (!e.IsHidden || e.Path == file.Path))],
            SortOrder.NameAsc, showAll: true);
        return Of(listed, queue, file);
    }

    private static ViewerPlaylist Of(IReadOnlyList<FileEntry> directory, IReadOnlyList<FileEntry> files, FileEntry file)
    {
        // Found by path: the listing may describe the file anew, with another size or date.
        var index = files.Select(e => e.Path).ToList().IndexOf(file.Path);
        if (index < 0) (files, index) = ([file], 0);
        return new ViewerPlaylist(directory, files, index, files.Count(e => e.Kind == MediaKind.Video));
    }
}
