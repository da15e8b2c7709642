using System.Collections.Generic;
using System.Windows;
using OSViewer.App.Services;
using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

public static class Opener
{
    /// <summary>Open a file with the view matching its kind; text files open as a text view.
    /// <paramref name="forceText"/> makes a media or document file open as plain text instead.</summary>
    public static void Open(MainWindow window, Source source, FileEntry directory, FileEntry file,
        IReadOnlyList<FileEntry>? siblings = null, bool forceText = false, bool replace = false)
    {
        // forceText skips the kind check entirely. Kinds with no matching view produce null.
        FrameworkElement? view = forceText ? new TextView(source, directory, file) : file.Kind switch
        {
            MediaKind.Video or MediaKind.Audio => new PlayerView(source, directory, file, siblings ?? [file]),
            MediaKind.Image => new ImageView(source, directory, file, siblings),
            MediaKind.Document => new PdfView(source, directory, file),
            MediaKind.Text or MediaKind.Subtitle => new TextView(source, directory, file),
            _ => null
        };
        // An unsupported kind only shows a toast, and the current view stays as it is.
        if (view == null)
        {
            window.Toast(Loc.Get("unsupported_file"), false);
            return;
        }
        // replace chooses window.Replace over window.Navigate for the new view.
        if (replace) window.Replace(view);
        else window.Navigate(view);
    }

    /// <summary>
    /// This assumes the application's main window is a MainWindow. Any other window type makes the
    /// cast throw.
    /// </summary>
    public static MainWindow Window => (MainWindow)Application.Current.MainWindow;
}
