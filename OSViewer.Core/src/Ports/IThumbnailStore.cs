/*
 * Keeps thumbnail images per source id and path. Find looks up one path, and ForFiles looks up
 * many at once, keyed by path. Save takes the image as a byte span, and Changed reports the source
 * id and path. NewCapturePath hands out a capture path string, and DiscardCapture takes one back.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface IThumbnailStore
{
    event Action<long, string>? Changed;

    ThumbnailFile? Find(long sourceId, string path);
    IReadOnlyDictionary<string, ThumbnailFile> ForFiles(long sourceId, IEnumerable<string> paths);

    string NewCapturePath();

    void DiscardCapture(string capturePath);

    void Save(long sourceId, string path, ReadOnlySpan<byte> image);
    void Remove(long sourceId, string path);
    void RemoveSource(long sourceId);
    long Size();
    void Clear();
}
