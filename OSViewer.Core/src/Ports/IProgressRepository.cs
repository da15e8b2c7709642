/*
 * Stores playback progress keyed by source id and path. Recent takes a limit count, and ForFiles
 * looks up many paths in one call, returning entries keyed by path string. RemoveSource needs only
 * the id.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface IProgressRepository
{
    PlaybackProgress? Get(long sourceId, string path);
    void Save(PlaybackProgress progress);
    IReadOnlyList<PlaybackProgress> Recent(int limit);
    IReadOnlyDictionary<string, PlaybackProgress> ForFiles(long sourceId, IEnumerable<string> paths);
    void Remove(long sourceId, string path);
    void RemoveSource(long sourceId);
}
