using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace OSViewer.App.Mpv;

/// <summary>
/// One mpv instance. Owns the event loop, the property observation and
/// the handle's lifetime.
/// </summary>
/// <remarks>
/// Every call into mpv is counted between Enter and Exit, so Dispose does
/// not destroy the handle under a call that is still in flight.
/// </remarks>
public sealed class MpvPlayer : IDisposable
{
    /// <summary>Reserved observe id for the track list; ordinary
    /// observations are numbered from 1.</summary>
    private const ulong TrackListObserveId = ulong.MaxValue;

    /// <summary>
    /// Written once by the constructor before the event thread starts, cleared only by Dispose, and
    /// read once by the event loop at its start.
    /// </summary>
    private nint _handle;
    private readonly Thread _eventThread;
    private int _disposeState;     // 0 live, 1 disposing — once set it never clears
    private int _users;             // calls between Enter and Exit
    private long _nextReplyId;
    private TrackCache? _trackCache;
    private long _tracksVersion;    // bumped whenever TrackList may have changed

    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    public event Action<string, object?>? PropertyChanged;
    public event Action? FileLoaded;
    public event Action<long>? StartFile;
    public event Action<MpvNative.EndFileReason, string?, long>? EndFile;
    public event Action? PlaybackRestart;
    public event Action<string, string, string>? Log;

    /// <summary>
    /// Written by Observe and read on the event thread, so every access locks on the dictionary
    /// itself.
    /// </summary>
    private readonly Dictionary<ulong, string> _observed = new();
    private ulong _nextObserveId = 1;
    /// <summary>
    /// Reply ids start at 1 and are shared by both command paths, so 0 never appears as a key and
    /// two commands never share a slot.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, Pending> _replies = new();

    public MpvPlayer(IEnumerable<KeyValuePair<string, string>> options, string logLevel = "warn",
        Action<string>? log = null)
    {
        _handle = MpvNative.Create();
        if (_handle == nint.Zero)
            throw new InvalidOperationException("mpv_create failed");

        // Options must be set before Initialize. A rejected option is only logged and does not
        // stop construction.
        foreach (var (name, value) in options)
        {
            int rc = MpvNative.SetOptionString(_handle, name, value);
            if (rc < 0) log?.Invoke($"mpv option {name}={value}: {MpvNative.Error(rc)}");
        }
        int initRc = MpvNative.Initialize(_handle);
        if (initRc < 0)
        {
            // A handle that failed to initialise is poisoned; terminate/destroy
            // is the single reliable cleanup path.
            MpvNative.TerminateDestroy(_handle);
            _handle = nint.Zero;
            throw new InvalidOperationException("mpv_initialize: " + MpvNative.Error(initRc));
        }
        MpvNative.RequestLogMessages(_handle, logLevel);

        // Observed without a payload: a notification only marks the cached
        // track list stale, and the next `Tracks()` call reads it afresh.
        MpvNative.ObserveProperty(_handle, TrackListObserveId, "track-list", MpvNative.Format.None);

        // A background thread, so a player that is never disposed does not keep the process alive.
        _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "mpv events" };
        _eventThread.Start();
    }

    /// <summary>Whether libmpv is loadable at all, looked up in the
    /// assembly directory first, then the application directory.</summary>
    public static bool IsAvailable()
    {
        try
        {
            return NativeLibrary.TryLoad("libmpv-2.dll", typeof(MpvPlayer).Assembly,
                DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory,
                out _);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ---- liveness -------------------------------------------------------

    /// <summary>Claims the right to call into mpv, or refuses if disposing.</summary>
    private bool Enter()
    {
        // Counting before checking the flag closes the race with Dispose, which sets the flag and
        // then waits for the count. Either Dispose sees this call, or this call sees the flag.
        // Checking first would let a call slip in after Dispose read zero.
        Interlocked.Increment(ref _users);
        if (!IsDisposed) return true;
        Interlocked.Decrement(ref _users);
        return false;
    }

    private void Exit() => Interlocked.Decrement(ref _users);

    // ---- properties -----------------------------------------------------

    public void Observe(string name, MpvNative.Format format = MpvNative.Format.String)
    {
        if (!Enter()) return;
        try
        {
            ulong id;
            // The name is registered before mpv is asked to observe, so the first change event
            // already finds it.
            lock (_observed) { id = _nextObserveId++; _observed[id] = name; }
            MpvNative.ObserveProperty(_handle, id, name, format);
        }
        finally { Exit(); }
    }

    // ---- commands -------------------------------------------------------

    public void CommandAsync(params string[] args)
    {
        if (!Enter()) return;
        // The native array is freed in the finally block even when the command fails.
        var (array, cleanup) = MpvNative.Utf8Array(args);
        try
        {
            // Reply id 0 means no tracking. The event loop ignores replies with userdata 0.
            ulong reply = 0;
            // Track-affecting commands take a reply slot, so that their
            // reply invalidates the cached track list.
            if (ChangesTracks(args))
            {
                reply = (ulong)Interlocked.Increment(ref _nextReplyId);
                // The slot is registered before sending, so a reply that arrives at once still
                // finds it.
                _replies[reply] = new Pending(null, true);
            }

            // On a negative return no reply is awaited, so the slot is dropped here.
            if (MpvNative.CommandAsync(_handle, reply, array) < 0 && reply != 0)
                _replies.TryRemove(reply, out _);
        }
        finally { cleanup(); Exit(); }
    }

    /// <summary>
    /// Runs a command and returns whether mpv accepted it. Use this when
    /// the result decides something — a failed subtitle add must not
    /// announce "subtitle added".
    /// </summary>
    public Task<bool> CommandAsyncAwait(params string[] args)
    {
        if (!Enter()) return Task.FromResult(false);

        var reply = (ulong)Interlocked.Increment(ref _nextReplyId);
        // Results are set on the event thread. Asynchronous continuations keep awaiting code off
        // that thread, including code that might dispose the player there.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the command is sent, for the same reason as in CommandAsync.
        _replies[reply] = new Pending(tcs, ChangesTracks(args));

        var (array, cleanup) = MpvNative.Utf8Array(args);
        try
        {
            // Only the side that removes the entry settles it, so the result is set exactly once.
            if (MpvNative.CommandAsync(_handle, reply, array) < 0 && _replies.TryRemove(reply, out _))
                tcs.TrySetResult(false);
        }
        finally { cleanup(); Exit(); }

        // A concurrent Dispose may have just finished abandoning the
        // queue, in which case this entry is alone and nobody will ever
        // deliver its reply. The remove decides who settles it, so the
        // caller is never left awaiting a TCS that will not fire.
        if (IsDisposed && _replies.TryRemove(reply, out var abandoned))
            abandoned.Reply?.TrySetResult(false);

        return tcs.Task;
    }

    /// <summary>Commands whose result changes the track list.</summary>
    private static bool ChangesTracks(string[] args) => args.Length > 0 && args[0] switch
    {
        "sub-add" or "sub-remove" or "sub-reload" or "audio-add" or "video-add"
            or "audio-remove" or "audio-reload" or "video-remove" or "video-reload"
            or "rescan-external-files" => true,
        _ => false,
    };

    public bool Set(string name, string value)
    {
        if (!Enter()) return false;
        try
        {
            bool ok = MpvNative.SetPropertyString(_handle, name, value) >= 0;
            // Track selection is visible in TrackList, so invalidate unconditionally.
            if (name is "aid" or "sid" or "vid") InvalidateTracks();
            return ok;
        }
        finally { Exit(); }
    }

    /// <summary>
    /// Flags go over as mpv's yes/no strings. Set("pause", true) sends "yes".
    /// </summary>
    public bool Set(string name, bool value) => Set(name, value ? "yes" : "no");
    /// <summary>
    /// Invariant culture, so 1.5 is sent as "1.5" and never as "1,5" under a comma-decimal locale.
    /// </summary>
    public bool Set(string name, double value) => Set(name, value.ToString(CultureInfo.InvariantCulture));

    public string? GetString(string name)
    {
        if (!Enter()) return null;
        try
        {
            var ptr = MpvNative.GetPropertyString(_handle, name);
            if (ptr == nint.Zero) return null;
            // The copy is taken before the native string is freed. The string belongs to this
            // caller and is freed exactly once.
            try { return MpvNative.FromUtf8(ptr); } finally { MpvNative.Free(ptr); }
        }
        finally { Exit(); }
    }

    public double? GetDouble(string name)
    {
        if (!Enter()) return null;
        try
        {
            // Any negative status becomes null, so a missing property and a failed read look the
            // same.
            return MpvNative.GetPropertyDouble(_handle, name, MpvNative.Format.Double, out var v) < 0 ? null : v;
        }
        finally { Exit(); }
    }

    public long? GetLong(string name)
    {
        if (!Enter()) return null;
        try
        {
            return MpvNative.GetPropertyLong(_handle, name, MpvNative.Format.Int64, out var v) < 0 ? null : v;
        }
        finally { Exit(); }
    }

    /// <summary>
    /// Anything other than "yes", including null from a failed read, counts as false.
    /// </summary>
    public bool GetFlag(string name) => GetString(name) == "yes";

    private void InvalidateTracks() => Interlocked.Increment(ref _tracksVersion);

    public IReadOnlyList<MpvTrack> Tracks()
    {
        // Version is read *before* the list, and deliberately: a Set that
        // lands mid-read then leaves this cache entry older than the
        // version it is tagged with, and the next call rebuilds. Reading
        // the version after would let a stale snapshot win under a fresh
        // tag and then be served until the next unrelated change.
        var version = Interlocked.Read(ref _tracksVersion);
        var cache = Volatile.Read(ref _trackCache);
        if (cache != null && cache.Version == version) return cache.Tracks;

        // A null from the JSON path, from missing or unexpected text, falls back to reading field
        // by field.
        var rebuilt = ReadTrackListJson() ?? ReadTrackListByField();
        // A version bump during the rebuild leaves the result uncached. It is still returned, and
        // the next call reads again.
        if (version == Interlocked.Read(ref _tracksVersion))
            Volatile.Write(ref _trackCache, new TrackCache(version, rebuilt));

        return rebuilt;
    }

    /// <summary>The whole list in one native read, parsed from the JSON
    /// text mpv gives for `track-list`. Null when that text is missing or
    /// not a list of objects.</summary>
    private List<MpvTrack>? ReadTrackListJson()
    {
        var json = GetString("track-list");
        if (string.IsNullOrEmpty(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

            var list = new List<MpvTrack>(doc.RootElement.GetArrayLength());
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // One non-object row rejects the whole JSON result, so the fallback runs instead
                // of a partial list being kept.
                if (row.ValueKind != JsonValueKind.Object) return null;
                // A missing or non-integer id becomes 0, matching the fallback path.
                list.Add(new MpvTrack(
                    row.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var n) ? n : 0,
                    OptionalString(row, "type") ?? "", OptionalString(row, "title"), OptionalString(row, "lang"),
                    OptionalString(row, "codec"),
                    Flag(row, "external"), Flag(row, "selected"), OptionalString(row, "external-filename")));
            }
            return list;
        }
        catch (JsonException)
        {
            return null;
        }

        // Only a JSON true counts. An absent flag, false, or a value of another kind reads as
        // false.
        bool Flag(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>The field-by-field path: `track-list/count` and one
    /// property read per field of each row. Kept as the fallback when the
    /// JSON form cannot be read.</summary>
    private List<MpvTrack> ReadTrackListByField()
    {
        // An unreadable count gives an empty list. Every field is a separate read, so a list that
        // changes mid-loop can yield rows from different states.
        var count = GetLong("track-list/count") ?? 0;
        var list = new List<MpvTrack>((int)count);
        for (int i = 0; i < count; i++)
        {
            var p = $"track-list/{i}/";
            list.Add(new MpvTrack(
                GetLong(p + "id") ?? 0,
                GetString(p + "type") ?? "",
                GetString(p + "title"),
                GetString(p + "lang"),
                GetString(p + "codec"),
                GetFlag(p + "external"),
                GetFlag(p + "selected"),
                GetString(p + "external-filename")));
        }
        return list;
    }

    // ---- event loop -----------------------------------------------------

    private void EventLoop()
    {
        // Captured once: Dispose clears `_handle`.
        var handle = _handle;
        // The flag is checked once per event. Dispose's Wakeup makes the wait return so the check
        // runs.
        while (!IsDisposed)
        {
            // A timeout of -1 waits with no limit. Only an event or a wakeup ends the wait.
            var ptr = MpvNative.WaitEvent(handle, -1);
            if (ptr == nint.Zero) continue;
            var ev = Marshal.PtrToStructure<MpvNative.Event>(ptr);
            try
            {
                switch (ev.EventId)
                {
                    case MpvNative.EventId.Shutdown:
                        // mpv is shutting down; Dispose destroys the handle.
                        return;
                    case MpvNative.EventId.PropertyChange:
                        OnProperty(ev);
                        break;
                    case MpvNative.EventId.CommandReply:
                        // The removal guards against settling twice when Dispose has already
                        // abandoned this reply.
                        if (ev.ReplyUserdata != 0 && _replies.TryRemove(ev.ReplyUserdata, out var pending))
                        {
                            if (pending.ChangesTracks) InvalidateTracks();
                            // mpv sets `error` to the negative status code on failure;
                            // a non-negative value means the command was accepted.
                            pending.Reply?.TrySetResult(ev.Error >= 0);
                        }
                        break;
                    case MpvNative.EventId.StartFile:
                        InvalidateTracks();
                        // Reports -1 when the event carries no data.
                        StartFile?.Invoke(ev.Data == nint.Zero ? -1 : Marshal.ReadInt64(ev.Data));
                        break;
                    case MpvNative.EventId.FileLoaded:
                        InvalidateTracks();
                        FileLoaded?.Invoke();
                        break;
                    case MpvNative.EventId.EndFile:
                    {
                        InvalidateTracks();
                        var data = Marshal.PtrToStructure<MpvNative.EventEndFile>(ev.Data);
                        EndFile?.Invoke(data.Reason,
                            data.Reason == MpvNative.EndFileReason.Error ? MpvNative.Error(data.Error) : null,
                            data.PlaylistEntryId);
                        break;
                    }
                    case MpvNative.EventId.PlaybackRestart:
                        PlaybackRestart?.Invoke();
                        break;
                    case MpvNative.EventId.LogMessage:
                    {
                        var data = Marshal.PtrToStructure<MpvNative.EventLogMessage>(ev.Data);
                        Log?.Invoke(MpvNative.FromUtf8(data.Prefix) ?? "", MpvNative.FromUtf8(data.Level) ?? "",
                            (MpvNative.FromUtf8(data.Text) ?? "").TrimEnd());
                        break;
                    }
                    // Replies for get_property/set_property — currently unused.
                    case MpvNative.EventId.GetPropertyReply or MpvNative.EventId.SetPropertyReply:
                        break;
                }
            }
            catch (Exception)
            {
                // A handler must never kill the loop (and with it the whole handle).
            }
            // Not freed: mpv owns the event object and reuses its memory.
        }
    }

    private void OnProperty(MpvNative.Event ev)
    {
        // Track-list changes arrive on this reserved id without a payload;
        // they only mark the cached list stale.
        if (ev.ReplyUserdata == TrackListObserveId)
        {
            InvalidateTracks();
            return;
        }

        var change = Marshal.PtrToStructure<MpvNative.EventProperty>(ev.Data);
        string? name;
        // Unknown ids fall through to the name carried by the event.
        lock (_observed) _observed.TryGetValue(ev.ReplyUserdata, out name);
        // Fall back to the property name the event itself carries.
        name ??= MpvNative.FromUtf8(change.Name);
        if (name == null) return;

        // Formats not listed here still raise PropertyChanged, with a null value.
        object? value = change.Format switch
        {
            MpvNative.Format.None => null,
            MpvNative.Format.String or MpvNative.Format.OsdString => MpvNative.FromUtf8(Marshal.ReadIntPtr(change.Data)),
            MpvNative.Format.Flag => Marshal.ReadInt32(change.Data) != 0,
            MpvNative.Format.Int64 => Marshal.ReadInt64(change.Data),
            MpvNative.Format.Double => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(change.Data)),
            _ => null,
        };
        PropertyChanged?.Invoke(name, value);
    }

    // ---- teardown -------------------------------------------------------

    public void Dispose()
    {
        // Only the first caller proceeds. Later and concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
        var handle = _handle;

        // Abandon queued replies first, so no awaiter is left pending.
        foreach (var id in _replies.Keys)
            if (_replies.TryRemove(id, out var pending)) pending.Reply?.TrySetResult(false);

        // Wait for in-flight calls before touching the handle, so none of
        // them enters mpv after its shutdown has begun.
        var sw = new SpinWait();
        // The wait for in-flight calls is bounded at 10 seconds. Past that, the check below keeps
        // the handle alive.
        var giveUp = Environment.TickCount64 + 10_000;
        while (Volatile.Read(ref _users) > 0 && Environment.TickCount64 < giveUp)
            sw.SpinOnce();

        // Wake the event loop, so it sees the disposed state and stops.
        MpvNative.Wakeup(handle);

        // Wait for the loop to notice, unless teardown is running on it
        // (a property change → PropertyChanged → disposal would otherwise
        // join the very thread it is standing on).
        if (Thread.CurrentThread != _eventThread &&
            !_eventThread.Join(TimeSpan.FromSeconds(10)))
            return;

        // A caller still in flight keeps the handle: one deliberately
        // leaked handle is far cheaper than a torn-down native object
        // under it.
        if (Volatile.Read(ref _users) > 0) return;
        // Zeroed before destruction, so later reads of the field never see a destroyed handle.
        _handle = nint.Zero;
        MpvNative.TerminateDestroy(handle);
    }

    // ---- reply bookkeeping ----------------------------------------------

    private sealed record Pending(TaskCompletionSource<bool>? Reply, bool ChangesTracks);

    /// <summary>A snapshot tagged with the version it was built against, so
    /// a reader can never be handed a stale list under a fresh version.</summary>
    private sealed record TrackCache(long Version, IReadOnlyList<MpvTrack> Tracks);

    /// <summary>Reads an optional string field; null when it is absent or
    /// not a string.</summary>
    internal static string? OptionalString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
