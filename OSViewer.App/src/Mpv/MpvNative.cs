/*
 * Declares the libmpv entry points mpv's client API exports, with enums and structs whose numbers
 * and field layout mirror the C headers, so values read from native memory line up with mpv's. A
 * player creates a handle, sets options, initializes it, then loops on WaitEvent and reads each
 * Event's Data as the struct that matches its EventId. Strings mpv hands back are read with
 * FromUtf8 and, when owned by the caller, returned through Free. Command arguments go through
 * Utf8Array, whose cleanup the caller runs once the command call has been made.
 */
using System.Runtime.InteropServices;

namespace OSViewer.App.Mpv;

/// <summary>
/// The libmpv client API (mpv/client.h, API 2.x) as far as <see cref="MpvPlayer"/> calls it.
/// Every function is cdecl; strings cross as UTF-8.
/// </summary>
public static class MpvNative
{
    private const string Lib = "libmpv-2.dll";

    /// <summary>mpv_format.</summary>
    public enum Format
    {
        /// <summary>
        /// The values cross as plain ints, so each must equal mpv's own mpv_format number.
        /// </summary>
        None = 0,
        String = 1,
        OsdString = 2,
        Flag = 3,
        Int64 = 4,
        Double = 5,
    }

    /// <summary>mpv_event_id.</summary>
    public enum EventId
    {
        /// <summary>
        /// Only the ids handled here are named; any other id still arrives, as a bare number
        /// outside these members.
        /// </summary>
        None = 0,
        Shutdown = 1,
        LogMessage = 2,
        GetPropertyReply = 3,
        SetPropertyReply = 4,
        CommandReply = 5,
        StartFile = 6,
        EndFile = 7,
        FileLoaded = 8,
        PlaybackRestart = 21,
        PropertyChange = 22,
    }

    /// <summary>mpv_end_file_reason.</summary>
    public enum EndFileReason
    {
        /// <summary>
        /// Reason 1 has no member here and would show up as a bare number.
        /// </summary>
        Eof = 0,
        Stop = 2,
        Quit = 3,
        Error = 4,
        Redirect = 5,
    }

    /// <summary>mpv_event. Owned by mpv and valid until the next mpv_wait_event.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Event
    {
        /// <summary>
        /// Field order and widths must match mpv_event exactly, because the struct is read straight
        /// from the pointer WaitEvent returns.
        /// </summary>
        public EventId EventId;
        public int Error;
        /// <summary>
        /// Echoes the number given to ObserveProperty or CommandAsync, which is how a reply is
        /// matched to its request.
        /// </summary>
        public ulong ReplyUserdata;
        /// <summary>
        /// Points to EventProperty, EventLogMessage or EventEndFile according to EventId, and is
        /// zero for events that carry nothing.
        /// </summary>
        public nint Data;
    }

    /// <summary>mpv_event_property.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EventProperty
    {
        public nint Name;
        public Format Format;
        /// <summary>
        /// With Format None the property is unavailable and there is no value to read.
        /// </summary>
        public nint Data;
    }

    /// <summary>mpv_event_log_message.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EventLogMessage
    {
        public nint Prefix;
        public nint Level;
        public nint Text;
        public int LogLevel;
    }

    /// <summary>mpv_event_end_file.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EventEndFile
    {
        public EndFileReason Reason;
        /// <summary>
        /// Only meaningful when Reason is Error.
        /// </summary>
        public int Error;
        public long PlaylistEntryId;
        public long PlaylistInsertId;
        public int PlaylistInsertNumEntries;
    }

    [DllImport(Lib, EntryPoint = "mpv_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Create();

    /// <summary>
    /// Options set with SetOptionString before this call take effect at start; a negative return is
    /// an error code for Error.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mpv_initialize", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Initialize(nint ctx);

    /// <summary>
    /// The handle must not be used after this call.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mpv_terminate_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void TerminateDestroy(nint ctx);

    [DllImport(Lib, EntryPoint = "mpv_set_option_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetOptionString(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>
    /// Messages at or above the level arrive as LogMessage events.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mpv_request_log_messages", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RequestLogMessages(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string minLevel);

    /// <summary>
    /// Changes arrive as PropertyChange events carrying replyUserdata and converted to format.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mpv_observe_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ObserveProperty(nint ctx, ulong replyUserdata,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, Format format);

    /// <param name="args">A NULL-terminated array of UTF-8 strings, as <see cref="Utf8Array"/> builds.</param>
    [DllImport(Lib, EntryPoint = "mpv_command_async", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CommandAsync(nint ctx, ulong replyUserdata, nint args);

    [DllImport(Lib, EntryPoint = "mpv_set_property_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetPropertyString(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>The returned string belongs to the caller and goes back through <see cref="Free"/>.</summary>
    [DllImport(Lib, EntryPoint = "mpv_get_property_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetPropertyString(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>mpv_get_property with <see cref="Format.Double"/>.</summary>
    [DllImport(Lib, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetPropertyDouble(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        Format format, out double data);

    /// <summary>mpv_get_property with <see cref="Format.Int64"/>.</summary>
    [DllImport(Lib, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetPropertyLong(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        Format format, out long data);

    [DllImport(Lib, EntryPoint = "mpv_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Free(nint data);

    /// <summary>A negative timeout waits without limit.</summary>
    [DllImport(Lib, EntryPoint = "mpv_wait_event", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WaitEvent(nint ctx, double timeout);

    /// <summary>
    /// Makes a WaitEvent that is blocked, even one with no time limit, return with a None event.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mpv_wakeup", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Wakeup(nint ctx);

    [DllImport(Lib, EntryPoint = "mpv_error_string", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ErrorString(int error);

    /// <summary>mpv's text for an error code; the string is static and never freed.</summary>
    public static string Error(int error) => FromUtf8(ErrorString(error)) ?? error.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero pointer gives null rather than throwing.
    /// </summary>
    public static string? FromUtf8(nint ptr) => ptr == nint.Zero ? null : Marshal.PtrToStringUTF8(ptr);

    /// <summary>
    /// A NULL-terminated native array of UTF-8 copies of <paramref name="args"/>, and the action that
    /// frees it and every string in it.
    /// </summary>
    public static (nint Array, Action Cleanup) Utf8Array(string[] args)
    {
        var strings = new nint[args.Length];
        // One slot more than there are strings, for the terminating zero; for two arguments on
        // 64-bit that is 24 bytes.
        var array = Marshal.AllocHGlobal(nint.Size * (args.Length + 1));
        for (int i = 0; i < args.Length; i++)
        {
            // Each string gets its own CoTaskMem block, while the array lives in HGlobal memory,
            // so cleanup frees each with its matching function.
            strings[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            Marshal.WriteIntPtr(array, i * nint.Size, strings[i]);
        }
        // mpv finds the end of the list by this zero entry, since no count is passed.
        Marshal.WriteIntPtr(array, args.Length * nint.Size, nint.Zero);
        return (array, () =>
        {
            // Strings go first, then the array that held pointers to them.
            foreach (var s in strings) Marshal.FreeCoTaskMem(s);
            Marshal.FreeHGlobal(array);
        });
    }
}
