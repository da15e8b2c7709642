using OSViewer.App.Services;
using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

/// <summary>What the image and PDF viewers share: a download in words, the screen in pixels, a failure in words.</summary>
public static class ViewerCommon
{
    /// <summary>
    /// Reports a download to <paramref name="show"/> on the thread that asked for it (the UI thread),
    /// as a percentage, or as the amount so far when the size is unknown. Unchanged text is not
    /// reported again.
    /// </summary>
    public static IProgress<(long Done, long Total)> DownloadProgress(Action<string> show)
    {
        string? last = null;
        return new Progress<(long Done, long Total)>(p =>
        {
            var text = Loc.Format("pcv_downloading", p.Total > 0 ? $"{p.Done * 100 / p.Total}%" : Format.Size(p.Done));
            if (text == last) return;
            last = text;
            show(text);
        });
    }

    /// <summary>The primary screen's size in device pixels, at the DPI <paramref name="visual"/> is drawn with.</summary>
    public static (int Width, int Height) ScreenPixels(Visual visual)
    {
        var dpi = VisualTreeHelper.GetDpi(visual);
        return ((int)Math.Ceiling(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY));
    }

    /// <summary>
    /// A failure the source explains (connection, access, missing file…) in its own words; anything
    /// else, such as a file that does not decode, as the viewer's <paramref name="fallbackKey"/>.
    /// </summary>
    public static string Error(Exception error, string fallbackKey)
        => SourceException.From(error).Reason == FailureReason.Unknown ? Loc.Get(fallbackKey) : Describe.Error(error);
}
