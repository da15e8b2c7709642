using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

/// <summary>
/// 저장된 연결 하나당 파일 시스템을 하나만 연다. 여러 화면이 같은 연결을 봐도 세션은 하나다.
/// 연결 정보가 바뀌면 이전 파일 시스템은 버리고 새로 연다(<see cref="Source.ReusesConnectionOf"/>).
/// </summary>
public sealed class FileSystemProvider : IFileSystemProvider
{
    private IFileSystemFactory factory;
    private System.Func<long, Source?> latest;
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Keyed by source Id. Used holds the settings the open session was created from and is
    /// compared on every Get.
    /// </summary>
    private readonly Dictionary<long, (Source Used, IFileSystem System)> _open = new();
    private readonly Action<IDisposable> _disposeLater;

    public FileSystemProvider(IFileSystemFactory factory, System.Func<long, Source?> latest,
        System.Action<IDisposable>? disposeLater = null)
    {
        this.factory = factory;
        this.latest = latest;
        _disposeLater = disposeLater ?? DisposeInBackground;
    }

    public IFileSystem Get(Source source)
    {
        // Id 0 marks an unsaved draft. Caching it by Id would make different drafts share one
        // session.
        if (source.Id == 0)
            throw new System.ArgumentException("저장하지 않은 연결(Id 0)은 CreateTransient로 만든다.", nameof(source));

        // Disposal waits for finally, so it runs outside the lock, including when the NotFound
        // throw leaves the method.
        IFileSystem? evict = null;
        try
        {
            lock (_gate)
            {
                var wasOpen = _open.TryGetValue(source.Id, out var current);

                // 저장소의 한 줄만이 진실이다 — 여는 사이에 편집됐을 수 있으니 열기 직전에 다시 읽는다.
                var fresh = latest(source.Id);
                if (fresh is null)
                {
                    if (source.IsSaved)
                    {
                        // A saved source deleted from the repository loses its cached session, and
                        // the caller gets NotFound.
                        if (wasOpen) { _open.Remove(source.Id); evict = current.System; }
                        throw new SourceException(FailureReason.NotFound, $"Source {source.Id} was removed");
                    }
                    // An unsaved source keeps the settings of its open session, or uses the
                    // caller's copy on first open.
                    fresh = wasOpen ? current.Used : source; // 저장되지 않은 연결은 저장소에 없다
                }

                if (wasOpen)
                {
                    if (fresh.ReusesConnectionOf(current.Used))
                    {
                        // The row is stored even when the session is reused, so the next
                        // comparison uses the latest settings.
                        _open[source.Id] = (fresh, current.System); // 같은 세션이다
                        return current.System;
                    }
                    evict = current.System; // 접속 정보가 달라졌다 — 새 연결로 바꾼다
                    // Forgotten before Create, which may throw, so the disposed session is never
                    // handed out again.
                    _open.Remove(source.Id);
                }

                var fs = factory.Create(fresh);
                _open[source.Id] = (fresh, fs);
                return fs;
            }
        }
        finally { if (evict is not null) _disposeLater(evict); }
    }

    /// <summary>
    /// Not cached. Each call creates a new file system that this provider does not track or
    /// dispose.
    /// </summary>
    public IFileSystem CreateTransient(Source source) => factory.Create(source.AsDraft());

    public void Invalidate(long sourceId)
    {
        IFileSystem? old = null;
        lock (_gate)
            if (_open.Remove(sourceId, out var v)) old = v.System;
        if (old is not null) _disposeLater(old); // 진행 중인 목록 열기가 더 오래 버틸 수 있다
    }

    public void CloseAll()
    {
        List<IFileSystem> old;
        lock (_gate) { old = _open.Values.Select(v => v.System).ToList(); _open.Clear(); }
        // Unlike Invalidate, this disposes synchronously, so every session is closed when it
        // returns.
        foreach (var fs in old) fs.Dispose();
    }

    // 연결을 닫는 데 시간이 걸릴 수 있으므로 호출자를 막지 않고 백그라운드에서 닫는다. 닫기 실패는 무시한다.
    private static void DisposeInBackground(IDisposable disposable)
    {
        Task.Run(() =>
        {
            try { disposable.Dispose(); }
            catch (Exception) { }
        });
    }
}
