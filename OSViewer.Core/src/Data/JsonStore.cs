using System.Text.Json;
using System.Text.Json.Serialization;

namespace OSViewer.Core.Data;

/// <summary>
/// An immutable snapshot persisted as JSON at a given path, loaded once at construction. A file that
/// cannot be read falls back to the defaults; where a write fails the store stays usable in memory and
/// <c>onWriteError</c> is told.
/// </summary>
public abstract class JsonStore<T> where T : class
{
    protected static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly Action<Exception>? _onWriteError;
    private volatile T _value;
    private long _version;                    // numbers the value a transform produced: Apply owns all writes
    private long _notifiedVersion;             // the last number a handler was called with, checked under _notifyGate
    private readonly System.Threading.Lock _gate = new();     // serialises Apply: an atomic write per change
    private readonly System.Threading.Lock _notifyGate = new();  // serialises Notify: stale notifications are dropped

    protected JsonStore(string path, T defaults, Action<Exception>? onWriteError = null)
    {
        _path = path;
        _onWriteError = onWriteError;
        _value = defaults;
        try
        {
            // Restore applies only to a file's contents, never to the defaults.
            if (File.Exists(path) && JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) is { } saved)
                _value = Restore(saved);
        }
        catch (JsonException) { }                  // a hand-damaged file falls back to defaults
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }    // a file this process may not read
    }

    protected T Value => _value;

    /// <summary>Repairs a loaded snapshot before it is published.</summary>
    protected virtual T Restore(T loaded) => loaded;

    protected virtual T Prepare(T value) => value;

    protected Applied Apply(Func<T, T> transform)
    {
        using var _ = _gate.EnterScope();
        var old = _value;
        var proposed = transform(old);
        // For an equal value nothing is written, and Applied reports no change because Old and New
        // are the same reference.
        if (Equals(proposed, old))
            return new Applied(old, old, _version);
        // The value is published before the write, so memory keeps the change even when the file
        // write fails.
        _value = proposed;
        var version = ++_version;
        var tmp = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Prepare shapes only the serialized form. The in-memory value stays as proposed.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Prepare(proposed), Options));
            // The new file is written beside the target, then moved over it, so the target is
            // replaced whole and never left half-written.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            // The temp file is removed, and _value keeps the new snapshot.
            TryDelete(tmp); _onWriteError?.Invoke(ex);
        }
        return new Applied(old, proposed, version);
    }

    protected void Notify(Applied applied, Action<T> handler)
    {
        // Notify runs outside _gate, so notifications from two threads can arrive in either order.
        if (!applied.Changed || handler == null)
            return;
        using var _ = _notifyGate.EnterScope();
        if (applied.Version <= _notifiedVersion)
            return;                                // a transform applied after ours already told the handler
        _notifiedVersion = applied.Version;
        handler(applied.New);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The result of one settled transform. Version is assigned under the write gate, so a notification
    /// overtaken by a later transform can be dropped.
    /// </summary>
    protected readonly record struct Applied(T Old, T New, long Version)
    {
        public bool Changed => !ReferenceEquals(Old, New);
    }
}
