using System.Collections.Immutable;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

/// <summary>
/// 목록과 이름을 합치고 찾아낸 서버를 잠시 들고 있는 자.
///
/// 로컬과 찾아낸 서버의 이름은 이름 저장소를 따르고, 저장된 연결의 이름은 연결 저장소에 있다.
/// </summary>
public sealed class SourceDirectory : ISourceDirectory
{
    private readonly ISourceRepository _saved;
    private readonly IDlnaDiscovery _discovery;
    private readonly JsonNameStore _names;

    public SourceDirectory(ISourceRepository saved, IDlnaDiscovery discovery, JsonNameStore names)
    {
        _saved = saved;
        _discovery = discovery;
        _names = names;
        // Forwards saved-source changes so listeners need only this one event.
        _saved.Changed += () => Changed?.Invoke();
    }

    public event System.Action? Changed;

    /// <summary>
    /// The order is fixed: local, then saved, then discovered. Find relies on the local entry
    /// sitting at index 0.
    /// </summary>
    public IReadOnlyList<Source> All
        => [Source.Local with { Name = _names.Get(LocalKey) ?? "" }, .. _saved.Sources, .. _discovered.Select(WithName)];

    public Source Find(long id)
    {
        // Id -1 is the local source.
        if (id == Source.LocalId) return All[0]; // 로컬
        return _saved.Get(id) ?? _discovered.Where(s => s.Id == id).Select(WithName).FirstOrDefault();
    }

    private const string LocalKey = "local";
    private readonly SemaphoreSlim _discovering = new(1, 1);
    /// <summary>
    /// Replaced whole and never mutated, so All and Find read it without taking the semaphore.
    /// </summary>
    private ImmutableList<Source> _discovered = [];
    private DateTimeOffset _lastDiscovery = DateTimeOffset.MinValue;

    // 켤 때마다 매번 묻지 않게 한다. 강제로 묻는 새로 찾기는 이 주기를 기다리지 않는다.
    private static readonly TimeSpan RediscoverAfter = TimeSpan.FromMinutes(5);

    public async Task DiscoverAsync(bool force = false, CancellationToken ct = default)
    {
        // 동시에 두 번 찾지 않는다 — 뒤에 온 호출은 앞이 끝난 뒤에 이어진다.
        await _discovering.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // For example, a call three minutes after the last search returns at once unless
            // forced.
            if (!force && DateTimeOffset.UtcNow - _lastDiscovery < RediscoverAfter) return;
            // Stamped before the query, so a failed or cancelled query still holds off automatic
            // retries for the whole period.
            _lastDiscovery = DateTimeOffset.UtcNow; // 결과가 비어도 다시 묻지는 않는다(없으면 다음 주기에)

            IReadOnlyList<Source> fresh;
            try { fresh = await _discovery.DiscoverAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { fresh = []; } // 못 찾는 것은 오류가 아니다

            // 자동으로 찾았는데 아무도 없으면 이전 목록을 지우지 않는다.
            if (fresh.Count == 0 && !force) return;

            // A forced search that finds nothing clears the list.
            _discovered = fresh.ToImmutableList();
            Changed?.Invoke();
        }
        finally { _discovering.Release(); }
    }

    public void Rename(Source source, string name)
    {
        if (source.IsSaved)
        {
            var current = _saved.Get(source.Id);
            if (current is not null) _saved.Save(current with { Name = name.Trim() });
        }
        else
        {
            _names.Set(NameKey(source), name);
            Changed?.Invoke(); // 이 저장소는 변경 통지가 없다
        }
    }

    /// <summary>
    /// Discovered servers are keyed by Id, so a custom name follows a server only while discovery
    /// gives it the same Id.
    /// </summary>
    private static string NameKey(Source source) => source.Id == Source.LocalId ? LocalKey : "dlna:" + source.Id;

    private Source WithName(Source source)
    {
        var name = _names.Get(NameKey(source));
        return name is null ? source : source with { Name = name };
    }
}
