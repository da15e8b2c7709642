namespace OSViewer.Remote.Smb;

using OSViewer.Core.Domain;
using OSViewer.Remote.Internal;

public sealed partial class SmbFileSystem
{
    /// <summary>
    /// Runs an operation on a lane. A failure from a session that is gone resets the lane and
    /// runs it once more on a fresh session; anything else is mapped to a SourceException.
    /// </summary>
    private T WithReconnect<T>(Lane lane, Func<T> block)
    {
        try { return block(); }
        catch (Exception e) when (e is not SourceException and not OperationCanceledException)
        {
            if (!IsDead(e, lane.Client?.IsConnected == true)) throw Errors.ToSourceException(e);
            lock (lane.Io) Reset(lane);
            try { return block(); }
            catch (Exception again) when (again is not SourceException and not OperationCanceledException)
            {
                throw IsDead(again, lane.Client?.IsConnected == true)
                    ? new SourceException(FailureReason.ConnectionLost, null, again)
                    : Errors.ToSourceException(again);
            }
        }
    }
}
