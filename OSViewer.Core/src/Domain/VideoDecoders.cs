namespace OSViewer.Core.Domain;

public static class VideoDecoders
{
    /// <summary>Hardware decoding is used when the file is left on Auto and the setting allows it.</summary>
    public static bool UsesHardware(VideoDecoder decoder, bool hardwareDecoding)
        => decoder == VideoDecoder.Auto && hardwareDecoding;

    /// <summary>After a playback error, software decoding is worth suggesting only for video decoded in hardware.</summary>
    public static bool SuggestsSoftware(VideoDecoder decoder, bool hardwareDecoding, bool isVideo)
        => isVideo && UsesHardware(decoder, hardwareDecoding);
}
