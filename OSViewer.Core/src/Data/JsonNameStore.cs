using System.Collections.Generic;

namespace OSViewer.Core.Data;

/// <summary>
/// 이름 재지정 저장소. 읽기는 디스크에 닿지 않고, 쓰기는 <see cref="JsonStore{T}"/>가 합쳐서 직렬화한다.
/// 여기에 자체 락이 필요 없다 — 갱신은 항상 이 저장소를 거친다.
/// </summary>
public sealed class JsonNameStore : JsonStore<Dictionary<string, string>>
{
    public JsonNameStore(string path, System.Action<System.Exception>? onWriteError = null)
        : base(path, new Dictionary<string, string>(), onWriteError) { }

    public string? Get(string key) => Value.GetValueOrDefault(key);

    public void Set(string key, string name) => Apply(current =>
    {
        // Builds a copy instead of changing the current dictionary, which Get may be reading.
        var next = new Dictionary<string, string>(current);
        // A blank name removes the override, so the default name shows again. Any other name is
        // stored trimmed.
        if (string.IsNullOrWhiteSpace(name)) next.Remove(key);
        else next[key] = name.Trim();
        return next;
    });
}
