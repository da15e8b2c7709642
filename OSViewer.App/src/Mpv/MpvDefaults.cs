using OSViewer.Core.Domain;

namespace OSViewer.App.Mpv;

/// <summary>Options every mpv instance of this program is created with.</summary>
public static class MpvDefaults
{
    /// <summary>
    /// Set before initialize: mpv reads no user configuration and runs no scripts, draws no
    /// controller of its own, binds no keys and starts no helper processes. The program owns
    /// the window, the input and the files mpv is given.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Hardening = new Dictionary<string, string>
    {
        ["config"] = "no",
        ["load-scripts"] = "no",
        ["ytdl"] = "no",
        ["osc"] = "no",
        ["input-default-bindings"] = "no",
        ["terminal"] = "no",
        ["load-unsafe-playlists"] = "no",
    };

    /// <summary>mpv's hwdec value: its safe automatic choice where hardware decoding applies, else "no".</summary>
    public static string Hwdec(VideoDecoder decoder, bool hardwareDecoding) =>
        VideoDecoders.UsesHardware(decoder, hardwareDecoding) ? "auto-safe" : "no";
}
