#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OSViewer.App.Services;

namespace OSViewer.App.Views;

/// <summary>
/// The settings pages' two recurring dialogs, centralized so every page asks and picks the same way:
/// one option list (<see cref="Choose"/>) and one free-content question (<see cref="AskAsync"/>).
/// Both ride the window's <see cref="Controls.DialogHost"/>.
/// </summary>
public static class SettingsDialogs
{
    /// <summary>A titled list question; <paramref name="onChosen"/> runs only when an item is chosen.</summary>
    public static async Task Choose(string titleKey, IReadOnlyList<string> labels, int selected,
        Action<int> onChosen)
    {
        // A dismissal yields null, and then onChosen is never called.
        if (await Opener.Window.DialogHost.ChooseAsync(Loc.Get(titleKey), labels, selected) is { } i)
            onChosen(i);
    }

    /// <summary>A titled question with tapped answers. Returns the chosen answer's index, or null when
    /// the dialog is dismissed without one. Focus starts on the first answer.</summary>
    public static async Task<int?> AskAsync(string title, string message,
        IReadOnlyList<(string Title, string Hint)> options)
    {
        var dialogs = Opener.Window.DialogHost;
        // Stays null unless an answer button is clicked, which gives the dismissed-dialog result.
        int? answer = null;
        var content = new StackPanel();
        // An empty or null message adds no text block, and the answers start at the top.
        if (!string.IsNullOrEmpty(message))
            content.Children.Add(new TextBlock
            {
                Text = message, FontSize = 15, LineHeight = 22,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.FindResource("Brush.TextSecondary"), Margin = new Thickness(0, 0, 0, 12),
            });
        Button? first = null;
        for (var i = 0; i < options.Count; i++)
        {
            // Copies the loop variable. A for loop shares one i, so each click handler would
            // otherwise see options.Count.
            var index = i;
            var column = new StackPanel();
            column.Children.Add(new TextBlock { Text = options[i].Title, FontSize = 17, TextWrapping = TextWrapping.Wrap });
            // An answer without a hint shows only its title line.
            if (!string.IsNullOrEmpty(options[i].Hint))
                column.Children.Add(new TextBlock
                {
                    Text = options[i].Hint, FontSize = 14, Opacity = 0.75,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                });
            var button = new Button { Content = column, Style = (Style)Application.Current.FindResource("Button.Tile"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, };
            button.Click += (_, _) =>
            {
                answer = index;
                dialogs.Dismiss(); // Close before the caller acts on the answer.
            };
            // Stays null when options is empty, and then the dialog opens with no initial focus
            // target.
            first ??= button;
            content.Children.Add(button);
        }
        // Returns once the dialog closes. A click sets answer before it calls Dismiss.
        await dialogs.ShowAsync(title, content, first);
        return answer;
    }
}
