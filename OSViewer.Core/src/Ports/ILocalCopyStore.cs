/*
 * Asynchronously yields a path string for a source's file and can report done and total counts as
 * it goes; Size and Clear take no file.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface ILocalCopyStore
{
    Task<string> ObtainAsync(Source source, FileEntry file, IProgress<(long Done, long Total)>? progress = null, CancellationToken ct = default);
    long Size();
    void Clear();
}
