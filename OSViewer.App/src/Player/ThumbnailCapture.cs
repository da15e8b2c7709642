using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OSViewer.App.Mpv;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.App.Player;

/// <summary>The list thumbnail of a video: mpv's current frame, scaled down and stored.</summary>
public static class ThumbnailCapture
{
    private const int JpegQuality = 85;

    /// <summary>
    /// Writes the current video frame (without subtitles) to a capture file, then scales it to
    /// <see cref="VideoThumbnail.Width"/> and stores it for <paramref name="path"/> off the UI
    /// thread. A near-black frame is dropped. True when a thumbnail was saved. The capture file
    /// is always discarded; the task is handed to <paramref name="trackBackground"/>, so a caller
    /// may drop it, but one about to release mpv awaits it first.
    /// </summary>
    public static Task<bool> Start(MpvPlayer mpv, IThumbnailStore store, long sourceId, string path,
        Action<string> log, Action<Task> trackBackground)
    {
        var capture = store.NewCapturePath();
        var task = CaptureAsync(mpv, store, capture, sourceId, path, log);
        trackBackground(task);
        return task;
    }

    private static async Task<bool> CaptureAsync(MpvPlayer mpv, IThumbnailStore store, string capture,
        long sourceId, string path, Action<string> log)
    {
        try
        {
            // The extension makes mpv write a JPEG.
            if (!await mpv.CommandAsyncAwait("screenshot-to-file", capture, "video"))
            {
                log("thumbnail: mpv wrote no frame");
                return false;
            }
            return await Task.Run(() => Save(store, capture, sourceId, path));
        }
        finally
        {
            store.DiscardCapture(capture);
        }
    }

    private static bool Save(IThumbnailStore store, string capture, long sourceId, string path)
    {
        BitmapSource frame;
        using (var input = File.OpenRead(capture))
            frame = BitmapFrame.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (frame.PixelWidth <= 0) return false;

        var scale = (double)VideoThumbnail.Width / frame.PixelWidth;
        var bgra = new FormatConvertedBitmap(new TransformedBitmap(frame, new ScaleTransform(scale, scale)),
            PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);
        if (VideoThumbnail.IsMostlyDark(pixels, width, height, stride)) return false;

        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(bgra));
        using var output = new MemoryStream();
        encoder.Save(output);
        store.Save(sourceId, path, output.GetBuffer().AsSpan(0, (int)output.Length));
        return true;
    }
}
