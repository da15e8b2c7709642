using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OSViewer.App.UI;
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Core.UseCases;

// File manager browser. See the .xaml for the layout.
namespace OSViewer.App.Views;

public partial class BrowserView : IPage
{
    private static AppServices Services => App.Services;

    // The source being browsed; replaced by the stored copy on every listing, since a wizard for
    // this source may have changed it after the page was built.
    private readonly long _sourceId;
    private Source _source;
    private readonly FileEntry? _start;
    private CancellationTokenSource? _loading;
    private readonly List<Level> _stack = [];
    private IReadOnlyList<FileEntry>? _raw;
    private IReadOnlyList<FileEntry> _siblings = [];
    private Exception? _prompted;
    private int _arrangeRequest;
    private readonly Action<long, string> _onThumbnailChanged;

    // Without a thumbnail the media icon had 28 px to itself; keep that as the floor.
    private const double IconLeadWidth = 28;
    private const double ThumbnailLeadWidth = 72;

    /// <summary>
    /// A folder on the navigation stack. It holds the row index to refocus on return and its pin
    /// path, which stays null until listed or when no path can be built.
    /// </summary>
    private sealed class Level(FileEntry directory)
    {
        public FileEntry Directory { get; } = directory;
        public int Focus { get; set; }
        public string? PinPath { get; set; }
    }

    // Only records where to start; the listing itself runs when the page is shown.
    public BrowserView(Source source, FileEntry? start = null)
    {
        InitializeComponent();
        _sourceId = source.Id;
        _source = source;
        _start = start;
        TitleText.Text = Describe.SourceTitle(source);
        List.Tag = IconLeadWidth;
        // The handler is kept in a field so OnClosed can unsubscribe the same delegate. Changed is
        // marshalled to the dispatcher before any UI is touched, and reports for other sources are
        // ignored.
        _onThumbnailChanged = (sourceId, path) =>
        {
            if (sourceId == _sourceId)
            {
                Dispatcher.BeginInvoke(() => RefreshThumbnailAsync(path));
            }
        };
        Services.Thumbnails.Changed += _onThumbnailChanged;

        BackButton.Click += (_, _) => Opener.Window.Back();
        RefreshButton.Click += (_, _) => Load();
        OptionsButton.Click += async (_, _) => await ShowOptions();
        RetryButton.Click += (_, _) => Load();
        ShowAllButton.Click += (_, _) => ToggleShowAll();
        EditButton.Click += (_, _) => Opener.Window.Navigate(
            new EditSourceView(_source.Type, Services.Sources.Get(_sourceId) ?? _source));
        List.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // A click on a row opens it. Rooted at the ListBoxItem so the scroll bar or empty
            // space never opens anything.
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            if (e.OriginalSource is DependencyObject source
                && source.FindAncestor<ListBoxItem>() is { } item
                && item.DataContext is FileRow row)
            {
                OpenRow(row);
            }
        };
        List.MouseRightButtonUp += async (_, e) =>
        {
            e.Handled = true;
            await ShowOptions();
        };
        List.KeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter when List.SelectedItem is FileRow enter:
                    OpenRow(enter);
                    e.Handled = true;
                    break;
                case Key.Apps:
                case Key.F10 when Keyboard.Modifiers == ModifierKeys.Shift:
                    e.Handled = true;
                    await ShowOptions();
                    break;
                case Key.F5:
                    e.Handled = true;
                    Load();
                    break;
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            // F5 reloads this source wherever the focus is on the page.
            if (e.Key == Key.F5)
            {
                Load();
                e.Handled = true;
            }
        };
    }

    // MainWindow.Navigate calls this only when this page becomes the current one. The page stays
    // alive afterwards, so switching back neither re-lists nor scans the folders again, and the
    // first load waits until now so an add-on's prompts have a current page to belong to.
    public void OnShown()
    {
        if (_stack.Count == 0)
        {
            _ = StartAsync();
            return;
        }

        // The listing is reused as it was, so a video the user has since watched still showed its
        // earlier progress. Refresh the marks without re-listing or rescanning the media.
        _ = RefreshProgressAsync();

        List.Focus();
        // The index is read now, because the dispatcher call runs later.
        var selected = List.SelectedIndex;
        if (selected >= 0)
        {
            List.ScrollIntoView(List.SelectedItem);

            // The container is created when layout runs, so focus it once the list has loaded.
            Dispatcher.InvokeAsync(
                () => List.ItemContainerGenerator.ContainerFromIndex(selected)
                    as ListBoxItem is { } container && container.Focus(),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    public void OnClosed()
    {
        _loading?.Cancel();
        Services.Thumbnails.Changed -= _onThumbnailChanged;
    }

    // Go up one folder rather than off the source, so back steps through folders the way users
    // expect of a file manager. At the first folder the window does what it always did.
    public bool OnBack()
    {
        // At the first folder this returns false and leaves Back to the window.
        if (_stack.Count <= 1)
        {
            return false;
        }

        _stack.RemoveAt(_stack.Count - 1);
        Load();
        return true;
    }

    private async Task StartAsync()
    {
        // The page is shown after any wizard for this source, so this reads the connection the
        // user just made rather than the copy the browser was opened with.
        _source = Services.Directory.Find(_sourceId) ?? _source;
        try
        {
            // Getting the root may block on the connection, so it runs off the UI thread.
            var start = _start ?? await Task.Run(
                () => Services.FileSystems.Get(_source).Root);
            // A Refresh while the root was still being fetched ran a second start; the first to
            // finish pushes the root, and the other adds nothing.
            if (_stack.Count > 0)
            {
                return;
            }

            _stack.Add(new Level(start));
            Load();
        }
        catch (Exception x)
        {
            // On failure the stack stays empty, so Retry goes through StartAsync again.
            ShowFailure(x);
        }
    }

    // Lists the folder on top of the stack and restores the entry focused there before.
    private void Load()
    {
        // An empty stack means StartAsync failed or has not run, so Refresh and Retry start over
        // from the start folder.
        if (_stack.Count == 0)
        {
            _ = StartAsync();
            return;
        }

        var level = _stack[^1];
        // Bumping the counter here makes any ArrangeAsync still running for the previous folder
        // drop its result. Without it, a slow arrange could fill the list with the old folder's
        // rows after the new load has started.
        _arrangeRequest++;
        // The previous folder's listing is forgotten, so a sort or filter change while this one
        // loads has nothing of the wrong folder to show.
        _raw = null;
        _loading?.Cancel();
        var cts = new CancellationTokenSource();
        _loading = cts;
        // Empty names are skipped, so a nameless root adds no leading separator. For example, "",
        // "Movies" and "2020" give "Movies  ›  2020".
        TrailText.Text = string.Join("  ›  ", _stack.Select(l => l.Directory.Name).Where(n => n.Length > 0));
        ShowStatus(Loc.Get("pc_loading"), retry: false);
        _ = LoadAsync(level, cts);
    }

    private async Task LoadAsync(Level level, CancellationTokenSource cts)
    {
        // As in StartAsync: pick up a connection made in a wizard for this source when this page
        // is shown, since it was built before that wizard ran.
        _source = Services.Directory.Find(_sourceId) ?? _source;
        try
        {
            var listed = await ViewerPlaylist.ListRawAsync(Services.FileSystems, _source, level.Directory, cts.Token);
            // Cancellation is checked after every await, because a newer Load may have started
            // while this one was waiting and must own _raw and the list.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // The address of the folder being shown, so it can be pinned later.
            level.PinPath = await Task.Run(() => PinPathOf(_source, level.Directory));
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // _raw is set only after both awaits succeed, so a cancelled load never leaves its
            // listing for the next arrange.
            _raw = listed;
            await ArrangeAsync(level.Focus);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Superseded by a newer load; the new one owns the page now.
        }
        catch (Exception x)
        {
            // A failure that arrives after cancellation belongs to a superseded load. Showing it
            // would cover the newer load's status.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            Services.Log($"list {_source.Type} {level.Directory.Path}: {x}");
            ShowFailure(x);
        }
    }

    // Runs on a background thread; a driver that cannot build a path yields null, so no
    // shortcut is offered for that folder.
    private static string? PinPathOf(Source source, FileEntry directory)
    {
        try
        {
            return Services.FileSystems.Get(source).StartPathOf(directory);
        }
        catch (Exception x)
        {
            Services.Log($"browser pin path: {x.Message}");
            return null;
        }
    }

    // Sorts and filters the listed folder, then reads progress and thumbnails for what is shown,
    // off the UI thread.
    private async Task ArrangeAsync(int focus)
    {
        var request = ++_arrangeRequest;
        var options = Services.Settings.Settings;
        // A snapshot of the listing for the background work. _raw may be replaced before it
        // finishes. None while a folder loads: its load arranges it when done.
        if (_raw is not { } raw)
        {
            return;
        }

        var sourceId = _sourceId;
        var (entries, siblings, progress, thumbnails) = await Task.Run(() =>
        {
            var listed = FolderListing.Arrange(raw, options.SortOrder, options.ShowAllFiles);
            // Siblings for opening a file come from the full raw listing and the settings, not
            // from the filtered rows shown.
            var onDisk = ViewerPlaylist.ForViewer(raw, options);
            // Marks and thumbnails are read for exactly what this folder shows.
            return (listed, onDisk,
                Services.Progress.ForFiles(
                    sourceId, listed.Where(e => !e.IsDirectory).Select(e => e.Path)),
                ThumbnailsOf(sourceId, listed));
        });
        // Both checks are needed. The counter catches a newer arrange or load. The reference check
        // catches a new listing that arrived while this one was sorting. Either way this result is
        // stale and must not touch the page.
        if (request != _arrangeRequest || !ReferenceEquals(raw, _raw))
        {
            return;
        }

        _siblings = siblings;
        var rows = entries.Select(e => new FileRow(e, progress.GetValueOrDefault(e.Path),
            thumbnails.GetValueOrDefault(e.Path))).ToList();
        List.ItemsSource = rows;
        UpdateLeadWidth(rows);
        // A folder whose entries were all filtered out says so, rather than reading as empty.
        if (entries.Count == 0)
        {
            // Entries is empty here, so hidden equals the raw count. For example, 5 listed entries
            // that were all filtered give "only hidden" plus Show all. An empty folder gives 0 and
            // "empty".
            var hidden = raw.Count - entries.Count;
            ShowStatus(Loc.Get(hidden > 0 ? "browser_only_hidden" : "browser_empty"),
                retry: false, showAll: hidden > 0);
            return;
        }

        StatusPanel.Visibility = Visibility.Collapsed;
        List.Visibility = Visibility.Visible;
        // The saved focus can point past the end if the folder shrank since it was last shown. For
        // example, focus 12 in a 5-entry folder becomes 4. The early return above keeps Count at
        // least 1; Clamp would throw if max were below min.
        var index = Math.Clamp(focus, 0, entries.Count - 1);
        List.SelectedIndex = index;
        List.ScrollIntoView(List.SelectedItem);
        await Dispatcher.InvokeAsync(
            () => List.ItemContainerGenerator.ContainerFromIndex(index)
                as ListBoxItem is { } container && container.Focus(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async Task RefreshProgressAsync()
    {
        // Identify what was loaded by the instance, never by count: a different directory can
        // hold the same number of files.
        if (List.ItemsSource is not List<FileRow> rows || rows.Count == 0)
        {
            return;
        }

        var sourceId = _sourceId;
        try
        {
            var (progress, thumbnails) = await Task.Run(() =>
                (Services.Progress.ForFiles(sourceId, rows.Where(r => !r.Entry.IsDirectory).Select(r => r.Entry.Path)),
                 ThumbnailsOf(sourceId, rows.Select(r => r.Entry))));
            // The user may have navigated away while the read was running.
            if (!ReferenceEquals(List.ItemsSource, rows))
            {
                return;
            }

            foreach (var row in rows)
            {
                if (!row.Entry.IsDirectory)
                {
                    row.SetProgress(progress.GetValueOrDefault(row.Entry.Path));
                    // Only videos carry thumbnails, matching the filter in ThumbnailsOf.
                    if (row.Entry.Kind == MediaKind.Video)
                    {
                        row.SetThumbnail(thumbnails.GetValueOrDefault(row.Entry.Path));
                    }
                }
            }

            UpdateLeadWidth(rows);
        }
        catch (Exception x)
        {
            Services.Log($"browser progress: {x.Message}");
        }
    }

    // Thumbnails appear as the cached versions exist; one not rendered yet shows nothing until
    // Changed reports it.
    private static IReadOnlyDictionary<string, ThumbnailFile> ThumbnailsOf(
        long sourceId, IEnumerable<FileEntry> entries)
    {
        try
        {
            return Services.Thumbnails.ForFiles(sourceId,
                entries.Where(e => !e.IsDirectory && e.Kind == MediaKind.Video).Select(e => e.Path));
        }
        catch (Exception x) when (x is System.IO.IOException or UnauthorizedAccessException)
        {
            Services.Log($"browser thumbnails: {x.Message}");
            return new Dictionary<string, ThumbnailFile>();
        }
    }

    private async Task RefreshThumbnailAsync(string path)
    {
        if (List.ItemsSource is not List<FileRow> rows)
        {
            return;
        }

        // Only file rows can match, because thumbnails are keyed by file path.
        var row = rows.FirstOrDefault(r => !r.Entry.IsDirectory && r.Entry.Path == path);
        if (row is null)
        {
            return;
        }

        var sourceId = _sourceId;
        ThumbnailFile? thumbnail;
        try
        {
            thumbnail = await Task.Run(() => Services.Thumbnails.Find(sourceId, path));
        }
        catch (Exception x) when (x is System.IO.IOException or UnauthorizedAccessException)
        {
            Services.Log($"browser thumbnail: {x.Message}");
            return;
        }

        // Skip a reply for a folder the user already left.
        if (!ReferenceEquals(List.ItemsSource, rows))
        {
            return;
        }

        row.SetThumbnail(thumbnail);
        UpdateLeadWidth(rows);
    }

    private void UpdateLeadWidth(List<FileRow> rows)
    {
        // Tag carries the lead width for every row. One thumbnail widens all rows to 72, so the
        // columns line up.
        List.Tag = rows.Any(r => r.HasThumbnail) ? ThumbnailLeadWidth : IconLeadWidth;
    }

    private void OpenRow(FileRow row)
    {
        // Focus is saved on the current level before a child is pushed, so going back restores the
        // row the user opened.
        var index = List.Items.IndexOf(row);
        // IndexOf returns -1 for a row no longer in the list. Clamping to 0 keeps the saved focus
        // a valid index.
        _stack[^1].Focus = Math.Max(0, index);
        var entry = row.Entry;
        if (entry.IsDirectory)
        {
            _stack.Add(new Level(entry));
            Load();
            return;
        }

        if (entry.Kind == MediaKind.Other)
        {
            _ = AskOpenAsText(entry);
            return;
        }

        Opener.Open(Opener.Window, _source, _stack[^1].Directory, entry, _siblings, false, false);
    }

    // Offered before opening a file nothing could decode.
    private async Task AskOpenAsText(FileEntry entry)
    {
        var open = await Opener.Window.DialogHost.ChooseAsync(
            entry.Name, [Loc.Get("open_as_text")], -1, Loc.Get("unsupported_file"));
        // ChooseAsync offers one option, so 0 means open as text. Any other answer, including
        // none, does nothing.
        if (open == 0)
        {
            Opener.Open(Opener.Window, _source, _stack[^1].Directory, entry,
                null, true, false);
        }
    }

    private void ShowStatus(string text, bool retry, bool showAll = false)
    {
        // Every state but loading hides the list; loading keeps it in place and drops its rows.
        if (text != Loc.Get("pc_loading"))
        {
            List.Visibility = Visibility.Collapsed;
        }

        // Loading is recognised by its text, so callers must pass exactly Loc.Get("pc_loading").
        // Clearing ItemsSource also makes in-flight progress and thumbnail reads fail their
        // reference checks.
        if (text == Loc.Get("pc_loading"))
        {
            List.ItemsSource = null;
        }

        StatusPanel.Visibility = Visibility.Visible;
        StatusText.Text = text;
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        ShowAllButton.Visibility = showAll ? Visibility.Visible : Visibility.Collapsed;
        // Edit is always collapsed here. ShowFailure turns it back on afterwards, so it must call
        // ShowStatus first.
        EditButton.Visibility = Visibility.Collapsed;
    }

    // Keep the page open, name the failure, and put focus on Retry.
    private void ShowFailure(Exception error)
    {
        var failure = SourceException.From(error);
        ShowStatus(Describe.Error(error), retry: true);

        // Editing the source is offered only for failures a change of its settings can cure.
        EditButton.Visibility = _source.IsSaved && SourceTypes.NeedsHost(_source.Type)
            && failure.Reason is FailureReason.Unreachable or FailureReason.AuthenticationFailed
                                 or FailureReason.Unsupported
            ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Focus();

        // Ask about trust once per failure; declining leaves the browser and its Retry in place.
        if (failure.TrustedExtra is not null && !ReferenceEquals(_prompted, error))
        {
            _prompted = error;
            _ = AskTrust(failure);
        }
    }

    private async Task AskTrust(SourceException failure)
    {
        var prompt = TrustPrompt.Of(_source, failure);
        if (prompt is null)
        {
            return;
        }

        var (title, body) = Describe.Trust(prompt);
        if (!await Opener.Window.DialogHost.ConfirmAsync(title, body, Loc.Get("cert_trust")))
        {
            return;
        }

        // Reload only once the key has been stored.
        if (Services.SourceUseCases.TrustServerKey(_sourceId, failure))
        {
            Load();
        }
    }

    // Flips the viewer-wide setting and re-arranges the current listing.
    private void ToggleShowAll()
    {
        Services.Settings.Update(s => s with { ShowAllFiles = !s.ShowAllFiles });
        // Re-arranges the listing already held, without listing the folder again, and focuses the
        // first entry.
        _ = ArrangeAsync(0);
    }

    // All options in one chooser, reachable by keyboard as well as by pointer.
    private async Task ShowOptions()
    {
        var settings = Services.Settings.Settings;
        var sorts = new[]
        {
            (SortOrder.NameAsc, "sort_name_asc"),
            (SortOrder.NameDesc, "sort_name_desc"),
            (SortOrder.DateDesc, "sort_date_desc"),
            (SortOrder.DateAsc, "sort_date_asc"),
            (SortOrder.SizeDesc, "sort_size_desc"),
            (SortOrder.SizeAsc, "sort_size_asc")
        };
        var items = new List<(string Label, Func<Task> Do)>();
        foreach (var sort in sorts)
        {
            items.Add((Loc.Get(sort.Item2), () =>
            {
                Services.Settings.Update(s => s with { SortOrder = sort.Item1 });
                return ArrangeAsync(0);
            }));
        }

        items.Add((Loc.Get(settings.ShowAllFiles ? "show_useful_files" : "show_all_files"),
            () => { ToggleShowAll(); return Task.CompletedTask; }));
        // The first folder is never offered for pinning.
        if (_stack.Count > 1)
        {
            // A folder with no address cannot be pinned, so it gets no entry.
            var pinPath = _stack[^1].PinPath;
            if (pinPath is not null)
            {
                var folder = _stack[^1].Directory;
                // Folder and pin path are captured now, so the action pins the folder the menu was
                // opened for even if the stack changes meanwhile.
                items.Add((Loc.Get("browser_pin_folder"), () => PinFolder(folder, pinPath)));
            }
        }

        items.Add((Loc.Get("refresh"), () => { Load(); return Task.CompletedTask; }));
        // The six sort entries are added to items first and in the same order, so an index into
        // sorts is also an index into items. If the order is not found, the result is -1 and
        // nothing is preselected.
        var current = Array.FindIndex(sorts, s => s.Item1 == settings.SortOrder);
        var pick = await Opener.Window.DialogHost.ChooseAsync(
            Loc.Get("browser_options"), [.. items.Select(i => i.Label)], current);
        if (pick is { } index)
        {
            await items[index].Do();
        }
    }

    private async Task PinFolder(FileEntry directory, string startPath)
    {
        // Suggests the folder's own name; an empty answer keeps the suggestion.
        var name = await Opener.Window.DialogHost.PromptAsync(
            Loc.Get("browser_pin_folder"), directory.Name, "", false);
        // Null means the prompt was cancelled; an empty string falls back to the folder name
        // below.
        if (name is null)
        {
            return;
        }

        Services.SourceUseCases.PinFolder(_source, startPath,
            name.Length > 0 ? name : directory.Name);
        Opener.Window.Toast(Loc.Get("browser_pinned"));
    }
}
