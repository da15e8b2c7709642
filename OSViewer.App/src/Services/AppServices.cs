using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using OSViewer.Core.Data;
using OSViewer.Core.Ports;
using OSViewer.Core.Subtitles;
using OSViewer.Core.Text;
using OSViewer.Core.UseCases;
using OSViewer.Remote;
using OSViewer.Remote.Local;
using OSViewer.Remote.Streaming;

namespace OSViewer.App.Services;

public sealed partial class AppServices : IDisposable
{
    /// <summary>
    /// 5 × 1024 × 1024 bytes (5 MiB). The size is checked before each line is written, so the file
    /// can pass the cap by one line before it rotates.
    /// </summary>
    private const long MaxLogBytes = 5_242_880;
    private readonly AppDatabase _database;
    private readonly ICredentialCipher _cipher;
    // Exactly one writer owns the file and it starts in the constructor:
    // logging from the constructor is then ordered, instead of losing to
    // the race with a writer that only gets scheduled at Run time.
    private readonly Channel<string> _logQueue = Channel.CreateBounded<string>(new BoundedChannelOptions(10_000)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropWrite
    });

    private readonly Task _logWriter;
    private readonly string _logPath;
    // Continuations removing themselves can outrun the code that stored the
    // task, and dictionaries are not safe against parallel mutation.
    private readonly ConcurrentDictionary<Task, byte> _background = new();
    private readonly RemoteFileSystemFactory _factory;
    /// <summary>
    /// Written on the UI thread when the language changes and read by the factory from connection
    /// threads. Volatile makes the swapped instance visible without a lock.
    /// </summary>
    private volatile LocalFolderLabels _localLabels;

    public AppServices()
    {
        DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OSViewer");
        CacheDirectory = Path.Combine(DataDirectory, "cache");
        SubtitleDirectory = Path.Combine(DataDirectory, "subtitles");
        System.IO.Directory.CreateDirectory(DataDirectory);
        // Subtitle files are per-session artifacts: files left by a killed
        // session would otherwise stay behind forever.
        try
        {
            if (System.IO.Directory.Exists(SubtitleDirectory))
                System.IO.Directory.Delete(SubtitleDirectory, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        _logPath = Path.Combine(DataDirectory, "osviewer.log");
        _logWriter = Task.Run(WriteLogAsync);
        Action<Exception> logSettings = e => Log($"settings write: {e.Message}");

        _cipher = new DpapiCipher();
        _database = new AppDatabase(Path.Combine(DataDirectory, "osviewer.db"));
        Sources = new SqliteSourceRepository(_database, _cipher);
        Progress = new SqliteProgressRepository(_database);
        ViewState = new SqliteViewStateRepository(_database);
        Settings = new JsonSettingsRepository(Path.Combine(DataDirectory, "settings.json"), logSettings);
        LiveSettings = new JsonLiveSubtitleSettingsRepository(Path.Combine(DataDirectory, "live-subtitles.json"),
            _cipher, logSettings);

        // The client itself never times out, so each caller has to bound its own requests with a
        // cancellation token.
        Http = new HttpClient(OSViewer.Ai.AiClientFactory.CreateHandler())
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        _localLabels = BuildLocalLabels();
        Loc.Changed += OnLanguageChanged;
        // The callbacks capture this variable rather than its value. A host key or certificate
        // reported before the assignment below is dropped by the null check. One reported after it
        // reaches the instance.
        SourceUseCases? useCases = null;
        _factory = new RemoteFileSystemFactory(
            (source, key) => OnUi(() => useCases?.RememberHostKey(source, key)),
            (source, fp) => OnUi(() => useCases?.RememberCertificate(source, fp)),
            () => _localLabels);

        SourceDirectory? directory = null;
        FileSystems = new FileSystemProvider(_factory,
            // Late-bound to the directory's registry: clients connect for the
            // screen that was already visible before the directory exists.
            id => directory?.Find(id),
            d =>
            {
                // Can block (ffmpeg on a wedged local share, zip handles).
                TrackBackground(Task.Run(d.Dispose));
            });
        directory = new SourceDirectory(Sources, _factory.Discovery,
            new JsonNameStore(Path.Combine(DataDirectory, "names.json"), logSettings));
        Directory = directory;
        var thumbnails = new ThumbnailStore(Path.Combine(DataDirectory, "thumbnails"), ThumbnailStore.MaxBytes,
            ThumbnailStore.MaxFiles);
        // A crash strands its in-flight capture here forever, full size, and
        // disposal may not run.
        try
        {
            thumbnails.DiscardCaptures();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        Thumbnails = thumbnails;
        useCases = new SourceUseCases(Sources, Progress, ViewState, FileSystems, Thumbnails);
        SourceUseCases = useCases;
        TextDecoding = new CultureTextDecoding(() => Loc.SystemCulture);
        Subtitles = new SubtitleLoader(FileSystems, TextDecoding, () => Loc.SystemCulture);
        ReadText = new ReadTextUseCase(FileSystems, TextDecoding, Settings);
        LocalCopies = new LocalCopyStore(FileSystems, CacheDirectory, LocalCopyStore.MaxCacheBytes);
        Stream = new MediaStreamServer(FileSystems, Log);
    }

    private static LocalFolderLabels BuildLocalLabels() => new(
        Loc.Get("pc_folder_videos"), Loc.Get("pc_folder_music"), Loc.Get("pc_folder_pictures"),
        Loc.Get("pc_folder_downloads"), Loc.Get("pc_folder_desktop"));

    private void OnLanguageChanged() => _localLabels = BuildLocalLabels();

    private static void OnUi(Action action)
    {
        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(action);
    }

    public string DataDirectory { get; }
    public string CacheDirectory { get; }
    public string SubtitleDirectory { get; }
    public ISourceRepository Sources { get; }
    public IProgressRepository Progress { get; }
    public IViewStateRepository ViewState { get; }
    public ISettingsRepository Settings { get; }
    public ILiveSubtitleSettingsRepository LiveSettings { get; }
    public ISourceDirectory Directory { get; }
    public IFileSystemProvider FileSystems { get; }
    public SourceUseCases SourceUseCases { get; }
    public ISubtitleLoader Subtitles { get; }
    public ITextDecoding TextDecoding { get; }
    public ReadTextUseCase ReadText { get; }
    public ILocalCopyStore LocalCopies { get; }
    public IThumbnailStore Thumbnails { get; }
    public MediaStreamServer Stream { get; }
    public HttpClient Http { get; }

    /// <summary>
    /// This never blocks the caller. Once 10,000 lines are queued, new lines are dropped, and after
    /// Dispose completes the writer every line is dropped. The timestamp is local time taken when
    /// the line is queued, not when it is written.
    /// </summary>
    public void Log(string line) => _logQueue.Writer.TryWrite($"{DateTime.Now:HH:mm:ss.fff} {Redact(line)}");

    /// <summary>
    /// This replaces any slash-delimited segment of exactly 32 lowercase hex characters. For
    /// example, "/s/&lt;32 hex&gt;/a.mp4" becomes "/s/&lt;token&gt;/a.mp4". Uppercase hex is not
    /// matched.
    /// </summary>
    public string Redact(string text) => StreamToken().Replace(text, "/<token>/");

    private async Task WriteLogAsync()
    {
        StreamWriter? writer = null;
        long size = 0;
        var retryAt = DateTime.MinValue;
        // This starts true so the first open truncates: each session begins with an empty log
        // instead of appending to the last one.
        var rotated = true;
        try
        {
            await foreach (var line in _logQueue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    // Past the cap the file moves to a single backup and a
                    // fresh file starts.
                    if (writer != null && size > MaxLogBytes)
                    {
                        writer.Dispose();
                        writer = null;
                        RotateLog();
                        // The reopen below truncates even when the move failed, so a locked file
                        // is emptied rather than grown past the cap.
                        rotated = true;
                        retryAt = DateTime.MinValue;
                    }

                    // Retried on a later line — an open is one syscall, and
                    // a once-only attempt would lose the log for good.
                    if (writer == null && DateTime.UtcNow >= retryAt)
                    {
                        writer = OpenLog(!rotated);
                        // The size is read back from disk because an append reopen continues a
                        // file that already has bytes in it.
                        size = writer == null ? 0 : new FileInfo(_logPath).Length;
                        if (writer == null) retryAt = DateTime.UtcNow.AddSeconds(30);
                        else rotated = false;
                    }

                    // Lines that arrive during the 30-second backoff are discarded, not buffered.
                    if (writer == null) continue;
                    writer.WriteLine(line);
                    // This counts UTF-8 bytes plus the newline. CRLF is 2 chars and also 2 bytes,
                    // so the sum is exact for this encoding.
                    size += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or ObjectDisposedException)
                {
                    // A full disk or AV lock on one line must not end the
                    // only writer for the whole session.
                    try
                    {
                        writer?.Dispose();
                    }
                    catch (IOException)
                    {
                    }

                    writer = null;
                    retryAt = DateTime.UtcNow.AddSeconds(30);
                }
            }
        }
        finally
        {
            // Completion runs on the thread pool, so disposing here never
            // blocks the UI thread that waits for it with a timeout.
            try
            {
                writer?.Dispose();
            }
            catch (IOException)
            {
            }
        }
    }

    private StreamWriter? OpenLog(bool append)
    {
        try
        {
            return new StreamWriter(_logPath, append, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not worth a dialog: logging is diagnostics, not a function.
            // Retried after backoff (via the queue loop) — the disk or AV
            // the first attempt raced may heal.
            return null;
        }
    }

    private void RotateLog()
    {
        try
        {
            File.Move(_logPath, Path.ChangeExtension(_logPath, ".old.log"), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Antivirus holds fresh log files for seconds. Failing to rotate is
            // not worth killing the writer; the next rotation point tries again.
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex("/[0-9a-f]{32}/")]
    private static partial System.Text.RegularExpressions.Regex StreamToken();

    public void TrackBackground(Task task)
    {
        // A finished task never enters the dictionary, so nothing is left behind for a
        // continuation to remove.
        if (task.IsCompleted)
        {
            Observe(task);
            return;
        }

        // The entry is added before the continuation is attached. If the task finishes in between,
        // the continuation runs right away and the entry it removes already exists.
        _background[task] = 0;
        task.ContinueWith(t =>
        {
            _background.TryRemove(t, out _);
            Observe(t);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void Observe(Task task)
    {
        if (task.IsFaulted) Log("background: " + task.Exception?.GetBaseException());
    }

    public void WaitForBackground(TimeSpan timeout)
    {
        // A single deadline covers every round. The loop repeats because tasks tracked during a
        // wait are not in that round's snapshot.
        var end = DateTime.UtcNow + timeout;
        while (!_background.IsEmpty)
        {
            var left = end - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return;
            try
            {
                // Snapshot: entries leave the dictionary while it is waited on.
                Task.WaitAll(_background.Keys.ToArray(), left);
            }
            catch (AggregateException)
            {
                // A faulted best-effort task must not end the wait. Observe
                // logs it; entry removal still holds.
            }
        }
    }

    public void Dispose()
    {
        // Loc is static: if this handler stayed subscribed, it would keep the instance alive and
        // rebuild labels after disposal.
        Loc.Changed -= OnLanguageChanged;
        Stream.Dispose();
        FileSystems.CloseAll();
        _factory.Dispose();
        Http.Dispose();
        _database.Dispose();
        // Everything that can still log has been disposed; the writer drains
        // the queue and exits, so a crash report written here is on disk.
        // Bounded: a stalled drive must not hang exit.
        _logQueue.Writer.TryComplete();
        try
        {
            // On timeout this returns false and any lines still queued are lost.
            _logWriter.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
    }
}
