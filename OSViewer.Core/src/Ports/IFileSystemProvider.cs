/*
 * Maps a Source to an IFileSystem, through either Get or CreateTransient, while Invalidate needs
 * only the source id.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface IFileSystemProvider
{
    IFileSystem Get(Source source);
    IFileSystem CreateTransient(Source source);
    void Invalidate(long sourceId);
    void CloseAll();
}
