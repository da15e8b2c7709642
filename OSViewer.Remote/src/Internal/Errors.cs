using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using OSViewer.Core.Domain;

namespace OSViewer.Remote.Internal;

/// <summary>
/// The mapping is kept in one place because the alternative is three copies of a catch-all that drift apart; a connection dropped mid-listing therefore carries the same reason regardless of which protocol was in use.
/// </summary>
internal static class Errors
{
    public static SourceException ToSourceException(this Exception error) =>
        SourceException.From(error);

    /// <summary>
    /// Every socket-level failure is collapsed into <see cref="FailureReason.ConnectionLost"/> rather than surfaced as <see cref="FailureReason.Unknown"/>: what a user does with them is the same — reconnect — and "unreachable" / "unknown" are reserved for a connection that never completed or that never told us why it ended.
    ///
    /// Cancellation is excluded even when it surfaces as a dropped socket. Teardown routinely races a cancelled request: the provider disposes a client the cancelled operation is still using, and the in-flight read fails; a cancellation anywhere in the chain is therefore not reported as a dropped link.
    /// </summary>
    public static bool IsConnectionLoss(this Exception error, Func<Exception, bool>? extra = null)
    {
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            // Within each level this test runs before the socket tests, so an
            // OperationCanceledException is never classed as connection loss.
            if (e is OperationCanceledException) return false;
            if (e is SocketException or EndOfStreamException or ObjectDisposedException) return true;
            // A bare IOException does not count. Only one wrapping a socket error does, so file or
            // parse I/O errors are not taken for a dropped link.
            if (e is IOException && e.InnerException is SocketException) return true;
            // Lets a protocol add its own exception types; it is evaluated at every level of the
            // chain.
            if (extra?.Invoke(e) == true) return true;
        }
        return false;
    }

    /// <summary>
    /// The two shapes a socket timeout takes in .NET. A timeout deserves its own reason since it is nearly always the host being asleep or off the network; the timed-out call is detected only through those exceptions, never through the cancellation token, because the same API signals plain caller cancellation with its own exception.
    /// </summary>
    public static bool IsTimeout(this Exception error)
    {
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            if (e is TimeoutException or SocketException { SocketErrorCode: SocketError.TimedOut })
                return true;
        }
        return false;
    }

    /// <summary>
    /// Both conditions must hold. An OperationCanceledException raised while the caller's token is
    /// not cancelled is not treated as caller cancellation.
    /// </summary>
    public static bool IsCancellation(this Exception error, CancellationToken ct) =>
        error is OperationCanceledException && ct.IsCancellationRequested;
}
