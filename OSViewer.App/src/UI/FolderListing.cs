using System.Globalization;
using OSViewer.Core.Domain;

namespace OSViewer.App.UI;

/// <summary>What of a listed folder the browser shows, and in which order.</summary>
public static class FolderListing
{
    /// <summary>
    /// Folders before files, each in <paramref name="order"/>; names compare as a person reads them,
    /// so "2" comes before "10". Entries the source lists in a fixed order (the local volume list)
    /// keep it. Without <paramref name="showAll"/>, only folders and media files (video, audio,
    /// images, PDF) that are not hidden are shown.
    /// </summary>
    public static IReadOnlyList<FileEntry> Arrange(IReadOnlyList<FileEntry> entries, SortOrder order, bool showAll)
    {
        var names = StringComparer.Create(CultureInfo.CurrentCulture,
            CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
        var shown = entries
            .Where(e => showAll || !e.IsHidden
                && (e.IsDirectory || e.Kind is MediaKind.Video or MediaKind.Audio or MediaKind.Image or MediaKind.Document))
            .OrderBy(e => !e.IsDirectory)
            .ThenBy(e => e.FixedOrder > 0 ? e.FixedOrder : int.MaxValue);
        return (order switch
        {
            SortOrder.NameDesc => shown.ThenByDescending(e => e.Name, names),
            SortOrder.DateDesc => shown.ThenByDescending(e => e.Modified).ThenBy(e => e.Name, names),
            SortOrder.DateAsc => shown.ThenBy(e => e.Modified).ThenBy(e => e.Name, names),
            SortOrder.SizeDesc => shown.ThenByDescending(e => e.Size).ThenBy(e => e.Name, names),
            SortOrder.SizeAsc => shown.ThenBy(e => e.Size).ThenBy(e => e.Name, names),
            _ => shown.ThenBy(e => e.Name, names),
        }).ToList();
    }
}
