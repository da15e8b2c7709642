using System.Windows.Input;

namespace OSViewer.App.Views;

/// <summary>What the main window needs to know about a page it is the host for.</summary>
public interface IPage
{
    /// <summary>The page came to the front. It is kept alive between visits, so anything that was put on
    /// <see cref="MainWindow"/> while it was hidden has to be put back here.</summary>
    void OnShown() { }

    /// <summary>The page went behind another, or the window was hidden to the icons.</summary>
    void OnHidden() { }

    /// <summary>The window is closing. This is the only true end of a page's life, since it is kept.</summary>
    void OnClosed() { }

    /// <summary>Backspace, or the Back button, in the address bar.</summary>
    /// <returns>True when the page has somewhere to go back to within itself.</returns>
    bool OnBack() => false;

    /// <summary>A key the window did not need for itself. Whatever the page does with it, the window acts
    /// on nothing else — it is left for the page's own focused controls, so that arrow keys in a category
    /// list move down the list instead of turning the page.</summary>
    bool OnKey(KeyEventArgs e) => false;
}
