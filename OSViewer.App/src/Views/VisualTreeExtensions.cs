using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace OSViewer.App.Views;

/// <summary>Helpers for walking WPF logical, visual, and 3D-visual trees.</summary>
public static class VisualTreeExtensions
{
    /// <summary>Returns the nearest ancestor that is a <typeparamref name="T"/>, or null.</summary>
    public static T? FindAncestor<T>(this DependencyObject? node) where T : DependencyObject
    {
        while (node != null)
        {
            if (node is T t)
                return t;
            // Only Visual and Visual3D nodes can be passed to VisualTreeHelper.GetParent, which
            // throws for other types, so content elements such as a Run climb by their logical
            // parent instead.
            node = node is Visual or Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }
}
