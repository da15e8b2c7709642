#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using OSViewer.App.Services;

namespace OSViewer.App.Views;

public abstract record SettingRow;
public sealed record SettingHeader(string Title) : SettingRow;
public sealed record SettingItem(string Id, string Title, string Value, Action? OnClick = null) : SettingRow;
public sealed record SettingNote(string Text) : SettingRow;

/// <summary>
/// The shared "settings" page anatomy: a titled page with a back button over a scrolling column of
/// section headers, notes and value rows whose value is shown in <c>Brush.Accent</c> text.
/// Up/Down walk the value rows.
/// </summary>
public sealed class SettingsList
{
    public FrameworkElement Root { get; }
    public TextBlock TitleText { get; }
    private readonly StackPanel _rows;
    private readonly ScrollViewer _scroll;

    public SettingsList(string title)
    {
        // MaxWidth + Center keep the rows a readable column on wide windows.
        _rows = new StackPanel { MaxWidth = 960, HorizontalAlignment = HorizontalAlignment.Stretch };
        var page = new Grid { Margin = (Thickness)Application.Current.FindResource("ScreenPadding") };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row takes the remaining height, which bounds the ScrollViewer so it scrolls
        // instead of growing.
        page.RowDefinitions.Add(new RowDefinition());
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var back = new Button
        {
            Style = (Style)Application.Current.FindResource("Button.Icon"),
            Content = Application.Current.FindResource("Icon.arrow_back"),
            Margin = new Thickness(-8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        back.Click += (_, _) => Opener.Window.Back();
        // The back button docks left and the title, as the last child, fills the rest.
        DockPanel.SetDock(back, Dock.Left);
        header.Children.Add(back);
        TitleText = new TextBlock
        {
            Text = title, Style = (Style)Application.Current.FindResource("Text.TitleStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(TitleText);
        page.Children.Add(header);
        // Not focusable, so focus moves between rows and never stops on the scroller.
        _scroll = new ScrollViewer
        {
            Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
        };
        Grid.SetRow(_scroll, 1);
        page.Children.Add(_scroll);
        Root = page;
        // Up/Down walk the enabled row buttons. Headers and notes are not buttons, so focus skips them.
        _rows.PreviewKeyDown += OnRowsPreviewKeyDown;
    }

    /// <summary>
    /// Rebuilds every row from scratch. When a row button had keyboard focus, focus is put back on
    /// the row with the same id, or on a row near its old place if that id is gone.
    /// </summary>
    public void Render(IEnumerable<SettingRow> rows)
    {
        // Clearing the panel destroys the focused row; remember it and re-focus its id (or its place) afterwards.
        var focusedRow = Keyboard.FocusedElement as Button;
        // Only a row button that sits directly in the panel counts. Focus on the back button or
        // elsewhere is left alone, and nothing is refocused.
        var hadFocus = focusedRow != null && _rows.Children.Contains(focusedRow);
        // Tag holds the item's Id, set in Item. object.Equals below also matches two null Ids.
        var focusedId = hadFocus ? focusedRow!.Tag as string : null;
        var focusedIndex = hadFocus ? _rows.Children.IndexOf(focusedRow!) : -1;
        _rows.Children.Clear();
        foreach (var row in rows)
            _rows.Children.Add(Build(row));
        if (!hadFocus) return;
        var buttons = _rows.Children.OfType<Button>();
        // Fallback example: if the focused child was at index 3 and its id has vanished, two
        // buttons are skipped and the third is focused. If fewer buttons remain, the last one gets
        // focus.
        var target = buttons.FirstOrDefault(b => object.Equals(b.Tag, focusedId))
            ?? buttons.Skip(Math.Max(0, focusedIndex - 1)).FirstOrDefault()
            ?? buttons.LastOrDefault();
        // Null when the new rows contain no buttons, so focus is then not moved.
        target?.Focus();
    }

    // Fresh-page entry focuses the first row.
    public void FocusFirst() => Root.Dispatcher.BeginInvoke(
        new Action(() => _rows.Children.OfType<Button>().FirstOrDefault()?.Focus()),
        DispatcherPriority.Background);

    /// <summary>
    /// Any other SettingRow subtype renders as an empty Border, so it takes no space and is never
    /// focusable.
    /// </summary>
    private static UIElement Build(SettingRow row) => row switch
    {
        // Section titles: plain text — bold, section size.
        SettingHeader h => new TextBlock
        {
            Text = h.Title, FontSize = (double)Application.Current.FindResource("Text.Section"), FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("Brush.TextSecondary"), Padding = new Thickness(18, 22, 18, 6),
        },
        // A row the page TELLS rather than sells: not a Button at all — so it never enters the
        // Up/Down walk and focus sails over it. Secondary body type, wrapped.
        SettingNote n => new TextBlock
        {
            Text = n.Text, FontSize = 14, LineHeight = 21, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("Brush.TextSecondary"), Padding = new Thickness(18, 4, 18, 10),
        },
        SettingItem i => Item(i),
        _ => new Border(),
    };

    // The compact value row: title in the left column, the accent-colored value in the right one,
    // both trimmed with an ellipsis when they run out of room.
    private static Style? _rowStyle;

    private static Button Item(SettingItem item)
    {
        var value = new TextBlock
        {
            Text = item.Value, FontSize = 16,
            Foreground = (Brush)Application.Current.FindResource("Brush.Accent"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock
        {
            Text = item.Title, FontSize = (double)Application.Current.FindResource("Text.Body"),
            Foreground = (Brush)Application.Current.FindResource("Brush.TextPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        // Every row shares the one lazily parsed RowStyle. Its template turns off FocusVisualStyle
        // and draws its own focus border.
        var button = new Button { Style = RowStyle, Content = row, Tag = item.Id,
            // Only values too long to print in full tease a tooltip; short ones needn't repeat themselves.
            ToolTip = item.Value.Length > 40 ? item.Value : null };
        // A row whose OnClick is null still renders and takes focus, but clicking it does nothing.
        if (item.OnClick is { } a) button.Click += (_, _) => a();
        return button;
    }

    // An owned Style: a settings row is an 8px-cornered card that draws its own focus ring inside the template.
    private static Style RowStyle => _rowStyle ??= (Style)XamlReader.Parse(
        """
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
            <Setter Property="FocusVisualStyle" Value="{x:Null}" />
            <Setter Property="HorizontalContentAlignment" Value="Stretch" />
            <Setter Property="MinHeight" Value="60" />
            <Setter Property="Padding" Value="16,0" />
            <Setter Property="Margin" Value="0,1" />
            <Setter Property="Cursor" Value="Hand" />
            <Setter Property="Template">
                <Setter.Value>
                    <ControlTemplate TargetType="Button">
                        <Border x:Name="Bg" Background="Transparent" CornerRadius="8" BorderThickness="2" BorderBrush="Transparent"
                                Padding="{TemplateBinding Padding}" MinHeight="{TemplateBinding MinHeight}">
                            <ContentPresenter VerticalAlignment="Center" HorizontalAlignment="Stretch" />
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property="IsMouseOver" Value="True">
                                <Setter TargetName="Bg" Property="Background" Value="{DynamicResource Brush.AccentSoft}" />
                            </Trigger>
                            <Trigger Property="IsKeyboardFocused" Value="True">
                                <Setter TargetName="Bg" Property="Background" Value="{DynamicResource Brush.AccentSoft}" />
                                <Setter TargetName="Bg" Property="BorderBrush" Value="{DynamicResource Brush.Accent}" />
                            </Trigger>
                            <Trigger Property="IsEnabled" Value="False">
                                <Setter Property="Opacity" Value="0.5" />
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        """);

    /// <summary>
    /// This is a Preview handler so it runs before the Button and ScrollViewer see the arrow key.
    /// Arrows with any modifier pass through untouched.
    /// </summary>
    private void OnRowsPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Up or Key.Down) || Keyboard.Modifiers != ModifierKeys.None) return;
        // Disabled rows are left out, so Up/Down skips over them.
        var buttons = _rows.Children.OfType<Button>().Where(b => b.IsEnabled && b.Focusable).ToList();
        // When focus is on an element inside a row, the enclosing row button is used.
        var index = buttons.IndexOf(Keyboard.FocusedElement as Button
            ?? VisualTreeExtensions.FindAncestor<Button>(Keyboard.FocusedElement as DependencyObject));
        // Focus is outside the row buttons, so default handling applies.
        if (index < 0) return;
        var next = index + (e.Key == Key.Down ? 1 : -1);
        // At the first or last row the key is not handled, so it carries on to default handling.
        if (next < 0 || next >= buttons.Count) return;
        buttons[next].Focus();
        // Scrolls the ScrollViewer so the newly focused row is visible.
        buttons[next].BringIntoView();
        // Marking the key handled keeps default directional navigation from moving focus a second
        // time.
        e.Handled = true;
    }
}
