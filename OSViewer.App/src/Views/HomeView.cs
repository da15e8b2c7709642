/*
 * Builds the home page in code: a header with a settings button, a continue list of recent
 * playback cards, and a grid of source cards ending in an add card. OnShown subscribes to
 * directory changes, renders both sections and starts a discovery pass in the background, while
 * OnHidden and OnClosed remove the subscription. A directory change rebuilds only the sources. The
 * continue list is rebuilt after a recent entry is removed or a source is deleted. Cards navigate
 * through Opener.Window and ask the user through its DialogHost.
 */
using OSViewer.App.Controls;
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Remote;
using Path = System.IO.Path;

namespace OSViewer.App.Views;

/// <summary>The start page: your continue list and sources.</summary>
public sealed class HomeView : UserControl, IPage
{
	/// <summary>
	/// Recent cards are wider than source and add cards but share their height.
	/// </summary>
	private const double CardWidth = 220, CardHeight = 120, RecentWidth = 268;

	private readonly TextBlock _recentTitle;
	private readonly WrapPanel _recent = new();
	private readonly WrapPanel _sources = new();
	/// <summary>
	/// Kept in a field so the same delegate instance can be unsubscribed later, because a new
	/// lambda would not match the one that was added.
	/// </summary>
	private readonly Action _onSourcesChanged;

	private static AppServices Services => App.Services!;

	public HomeView()
	{
		Focusable = false;

		var page = new StackPanel { Margin = (Thickness)FindResource("ScreenPadding") };

		// Row 1: brand and settings.
		var header = new Grid();
		header.ColumnDefinitions.Add(new ColumnDefinition());
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.Children.Add(new TextBlock
		{
			Text = "OSViewer",
			Style = (Style)FindResource("Text.TitleStyle"),
			VerticalAlignment = VerticalAlignment.Center,
		});

		var settings = new Button
		{
			Content = Icons.Named("settings"),
			Style = (Style)FindResource("Button.Round"),
			ToolTip = Loc.Get("home_settings"),
		};
		// The resource reference replaces the tooltip set above and keeps it in step when the
		// resource under that key changes.
		settings.SetResourceReference(ToolTipProperty, "home_settings");
		settings.Click += (_, _) => Opener.Window!.Navigate(new SettingsView());
		Grid.SetColumn(settings, 1);
		header.Children.Add(settings);
		page.Children.Add(header);

		// Starts collapsed and becomes visible only when RenderRecent produces at least one card.
		_recentTitle = new TextBlock { Style = (Style)FindResource("Text.SectionStyle"), Visibility = Visibility.Collapsed };
		_recentTitle.SetResourceReference(TextBlock.TextProperty, "home_continue");
		page.Children.Add(_recentTitle);
		page.Children.Add(_recent);

		// Sources.
		var sourcesTitle = new TextBlock { Style = (Style)FindResource("Text.SectionStyle") };
		sourcesTitle.SetResourceReference(TextBlock.TextProperty, "home_sources");
		page.Children.Add(sourcesTitle);
		page.Children.Add(_sources);

		Content = new ScrollViewer
		{
			Content = page,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Focusable = false,
		};

		// BeginInvoke queues RenderSources on this view's dispatcher, so the rebuild runs on the
		// UI thread whichever thread raises Changed.
		_onSourcesChanged = () => Dispatcher.BeginInvoke(RenderSources);
	}

	public void OnShown()
	{
		// Subscribed only while the page is shown; OnHidden and OnClosed remove the same delegate.
		Services.Directory.Changed += _onSourcesChanged;
		RenderSources();
		RenderRecent();
		// The task is discarded, and DiscoverAsync catches and logs its own exceptions so a failed
		// discovery does not reach the page.
		_ = DiscoverAsync();
	}

	public void OnHidden() => Services.Directory.Changed -= _onSourcesChanged;

	public void OnClosed() => Services.Directory.Changed -= _onSourcesChanged;

	private static async Task DiscoverAsync()
	{
		try { await Services.Directory.DiscoverAsync(); }
		catch (Exception ex) { Services.Log($"dlna discovery: {ex.Message}"); }
	}

	// ---- rendering ---------------------------------------------------------

	private void RenderRecent()
	{
		_recent.Children.Clear();
		// An entry whose source Find cannot resolve is skipped, so fewer than twelve cards can
		// appear.
		foreach (var progress in Services.Progress.Recent(12))
		{
			var source = Services.Directory.Find(progress.SourceId);
			if (source == null) continue;
			_recent.Children.Add(RecentCard(source, progress));
		}

		// The section title and the panel are shown or hidden together.
		bool any = _recent.Children.Count > 0;
		_recentTitle.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
		_recent.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
	}

	private void RenderSources()
	{
		// Focus can move off a card that gets recreated; remember which one had it.
		object? focusedId = (Keyboard.FocusedElement as FrameworkElement)?.Tag;

		_sources.Children.Clear();
		foreach (var source in Services.Directory.All)
			_sources.Children.Add(SourceCard(source));
		// The add card is always appended last, after every source.
		_sources.Children.Add(AddCard());

		// Equals compares the boxed ids by value; if no new button carries the same Tag, focus
		// stays wherever the clear left it.
		if (focusedId != null)
			_sources.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, focusedId))?.Focus();
	}

	private Button SourceCard(Source source)
	{
		var panel = new DockPanel();

		var icon = new Icon
		{
			Data = Icons.Of(source.Type),
			Fill = (Brush)FindResource("Brush.Accent"),
			Width = 30,
			Height = 30,
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		DockPanel.SetDock(icon, Dock.Top);
		panel.Children.Add(icon);

		var detail = new TextBlock
		{
			Text = Describe.SourceDetail(source),
			Style = (Style)FindResource("Text.CaptionStyle"),
		};
		DockPanel.SetDock(detail, Dock.Bottom);
		panel.Children.Add(detail);

		var title = new TextBlock
		{
			Text = Describe.SourceTitle(source),
			FontSize = 17,
			FontWeight = FontWeights.Bold,
			Foreground = (Brush)FindResource("Brush.TextPrimary"),
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Bottom,
		};
		DockPanel.SetDock(title, Dock.Bottom);
		panel.Children.Add(title);

		panel.Children.Add(new Border()); // stretches to fill the rest

		var card = new Button
		{
			Style = (Style)FindResource("Button.Card"),
			Width = CardWidth,
			Height = CardHeight,
			Margin = new Thickness(0, 0, 16, 16),
			Padding = new Thickness(14),
			Content = panel,
		};
		// Read back by RenderSources to restore focus after a rebuild.
		card.Tag = source.Id;
		card.ToolTip = Describe.SourceDetail(source);
		card.Click += (_, _) => Opener.Window!.Navigate(new BrowserView(source));
		// Marked handled before the options dialog starts; the returned task is discarded.
		card.MouseRightButtonUp += (_, e) => { e.Handled = true; _ = ShowSourceOptions(source); };
		card.KeyDown += (_, e) =>
		{
			// Keyboard equivalents of a right click: the context menu key, F2, or Shift+F10 with
			// Shift as the only modifier.
			if (e.Key == Key.Apps || e.Key == Key.F2 || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
			{
				e.Handled = true;
				_ = ShowSourceOptions(source);
			}
		};
		return card;
	}

	private Button AddCard()
	{
		var panel = new DockPanel();

		var icon = new Icon
		{
			Data = Icons.Named("add"),
			Fill = (Brush)FindResource("Brush.Accent"),
			Width = 30,
			Height = 30,
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		DockPanel.SetDock(icon, Dock.Top);
		panel.Children.Add(icon);

		var detail = new TextBlock { Text = "SMB · SFTP · FTP · WebDAV", Style = (Style)FindResource("Text.CaptionStyle") };
		DockPanel.SetDock(detail, Dock.Bottom);
		panel.Children.Add(detail);

		var title = new TextBlock
		{
			FontSize = 17,
			FontWeight = FontWeights.Bold,
			Foreground = (Brush)FindResource("Brush.TextPrimary"),
		};
		title.SetResourceReference(TextBlock.TextProperty, "source_add");
		DockPanel.SetDock(title, Dock.Bottom);
		panel.Children.Add(title);

		panel.Children.Add(new Border());

		var card = new Button
		{
			Style = (Style)FindResource("Button.Card"),
			Width = CardWidth,
			Height = CardHeight,
			Margin = new Thickness(0, 0, 16, 16),
			Padding = new Thickness(14),
			Content = panel,
		};
		// A fixed tag so focus can return to the add card after a rebuild.
		card.Tag = "add";
		card.Click += async (_, _) => await ShowAddDialog();
		return card;
	}

	/// <summary>A recent file, with how far in it was left. Right click offers to drop it from the list.</summary>
	private Button RecentCard(Source source, PlaybackProgress progress)
	{
		var panel = new DockPanel();

		var head = new DockPanel { LastChildFill = true };
		var icon = new Icon
		{
			Data = Icons.Of(progress.Kind),
			Fill = (Brush)FindResource("Brush.Accent"),
			Width = 20,
			Height = 20,
		};
		head.Children.Add(icon);
		head.Children.Add(new TextBlock
		{
			Text = Describe.SourceTitle(source),
			Style = (Style)FindResource("Text.CaptionStyle"),
			Margin = new Thickness(8, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
		});
		DockPanel.SetDock(head, Dock.Top);
		panel.Children.Add(head);

		// FlowDirection is fixed so the bar fills from the left even when the surrounding layout
		// flows right to left.
		var bar = new ProgressBar
		{
			Style = (Style)FindResource("Progress.Resume"),
			Value = progress.Fraction,
			FlowDirection = FlowDirection.LeftToRight,
		};
		DockPanel.SetDock(bar, Dock.Bottom);
		panel.Children.Add(bar);

		panel.Children.Add(new TextBlock
		{
			Text = progress.Name,
			FontSize = 16,
			Foreground = (Brush)FindResource("Brush.TextPrimary"),
			TextWrapping = TextWrapping.Wrap,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Margin = new Thickness(0, 6, 0, 6),
			MaxHeight = 44,
		});

		var card = new Button
		{
			Style = (Style)FindResource("Button.Card"),
			Width = RecentWidth,
			Height = CardHeight,
			Margin = new Thickness(0, 0, 16, 16),
			Padding = new Thickness(14),
			Content = panel,
			ToolTip = $"{progress.ParentName} / {progress.Name}",
		};
		// Opens the file within its parent folder on the card's source.
		card.Click += (_, _) => Opener.Open(Opener.Window!, source, progress.Parent, progress.File);
		card.MouseRightButtonUp += async (_, e) =>
		{
			e.Handled = true;
			// ChooseAsync yields the chosen index or null; only index 0, the single remove option,
			// continues, and a dismissed dialog gives null, which also returns.
			if (await Opener.Window!.DialogHost.ChooseAsync(progress.Name, new[] { Loc.Get("pc_recent_remove") }) != 0) return;
			// The entry is removed by source id and path, and the list is rebuilt so the card
			// disappears.
			Services.Progress.Remove(progress.SourceId, progress.Path);
			RenderRecent();
		};
		return card;
	}

	// ---- actions -----------------------------------------------------------

	private static async Task ShowAddDialog()
	{
		(SourceType type, string key)[] types =
		{
			(SourceType.Smb, "type_smb"),
			(SourceType.Sftp, "type_sftp"),
			(SourceType.Ftp, "type_ftp"),
			(SourceType.WebDav, "type_webdav"),
		};
		// Options keep the order of types, so the index picked at 307 maps straight back to its
		// type.
		var options = types.Select(t => Loc.Get(t.key)).ToList();
		int? index = await Opener.Window!.DialogHost.ChooseAsync(Loc.Get("choose_type_title"), options);
		// Null means the chooser was dismissed.
		if (index == null) return;

		Opener.Window.Navigate(new EditSourceView(types[index.Value].type));
	}

	private async Task ShowSourceOptions(Source source)
	{
		// Each entry is both a localisation key for the option text and the case label below.
		// Rename is always offered, edit only for saved sources whose type needs a host, and
		// delete only for saved sources.
		var actions = new List<string> { "action_rename" };
		if (source.IsSaved && SourceTypes.NeedsHost(source.Type)) actions.Add("action_edit");
		if (source.IsSaved) actions.Add("action_delete");

		var dialogs = Opener.Window!.DialogHost;
		// Options are built from actions in the same order, so the returned index selects the
		// matching key at 320.
		int? index = await dialogs.ChooseAsync(Describe.SourceTitle(source), actions.Select(Loc.Get).ToList());
		if (index == null) return;

		switch (actions[index.Value])
		{
			case "action_rename":
			{
				string? name = await dialogs.PromptAsync(
					Loc.Get("action_rename"),
					source.Name,
					Loc.Format("source_rename_hint", Describe.DefaultSourceTitle(source)));
				// Null means the prompt was cancelled; any other string, including an empty one,
				// is passed to Rename as it is.
				if (name == null) return;
				Services.Directory.Rename(source, name);
				break;
			}
			case "action_edit":
				Opener.Window.Navigate(new EditSourceView(source.Type, source));
				break;
			case "action_delete":
			{
				if (await dialogs.ConfirmAsync(
					Describe.SourceTitle(source),
					Loc.Format("source_delete_confirm", Describe.SourceTitle(source)),
					Loc.Get("action_delete")))
				{
					// RenderRecent runs afterwards and drops any entry whose source Find no longer
					// returns.
					Services.SourceUseCases.Remove(source);
					RenderRecent();
				}
				break;
			}
		}
	}
}
