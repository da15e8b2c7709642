using System;
using System.Runtime.InteropServices;

namespace OSViewer.App.Services;

/// <summary>Screen-on requests for a surface that demands it (remote control
/// for a presentation that outlasts the screen timeout). Refcounted because
/// ES_CONTINUOUS is a single state: the last Dispose restores the policy.</summary>
public static class Power
{
    private const uint Continuous = 0x8000_0000;
    private const uint System = 0x0000_0001;
    private const uint Display = 0x0000_0002;
    private static int _requests;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static IDisposable Acquire()
    {
        // The counter is only touched on the UI thread, so it needs no interlocking. The execution
        // state also belongs to the calling thread, so set and clear must share one thread.
        global::System.Windows.Application.Current.Dispatcher.VerifyAccess();
        // Only the first request sets the flags. Later requests just count.
        if (++_requests == 1) SetThreadExecutionState(Continuous | Display | System);
        return new Request();
    }

    private sealed class Request : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            // A repeated Dispose does nothing, so the count cannot drop below the number of live
            // requests.
            if (_released) return;
            _released = true;
            global::System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // Continuous alone clears the display and system requirement and restores normal
                // idle timeouts.
                if (--_requests == 0) SetThreadExecutionState(Continuous);
            });
        }
    }
}
