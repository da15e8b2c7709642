/*
 * Keeps view state per file, keyed by source id and path: a rotation in degrees and a VideoDecoder
 * choice, each with its own getter and setter. RemoveSource takes only the source id.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface IViewStateRepository
{
    int Rotation(long sourceId, string path);

    void SetRotation(long sourceId, string path, int degrees);

    VideoDecoder Decoder(long sourceId, string path);

    void SetDecoder(long sourceId, string path, VideoDecoder decoder);

    void RemoveSource(long sourceId);
}
