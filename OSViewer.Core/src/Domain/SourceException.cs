namespace OSViewer.Core.Domain;

/// <summary>IO failure carrying a coarse <see cref="FailureReason"/> so the UI can tell the
/// user what went wrong without parsing driver-specific messages.</summary>
public sealed partial class SourceException : IOException
{
    public FailureReason Reason { get; }

    /// <summary>
    /// The server certificate's pin (FailureReason.UntrustedCertificate) or the
    /// host-key fingerprint (FailureReason.HostKeyChanged) — the value a trust-anyway
    /// opt-out should be seeded with.
    /// </summary>
    public string? Detail { get; }

    /// <summary>The Source.Extras key this failure's <see cref="Detail"/> is recorded
    /// under, or null when there is no detail or the failure type has no such opt-out.</summary>
    public string? TrustedExtra => Detail == null ? null : Reason switch
    {
        FailureReason.UntrustedCertificate => "certPin",
        FailureReason.HostKeyChanged => "hostKey",
        _ => null,
    };

    /// <summary>
    /// Classifies a connect/list/delete failure by walking the InnerException chain for a
    /// recognisable network or filesystem exception; the outermost recognised one decides.
    /// A SourceException already in the chain is returned as it is.
    /// </summary>
    public static SourceException From(Exception error)
    {
        // The walk starts at the error itself. Every result wraps the original error, not the
        // matched inner exception, so the full chain is kept.
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            // A failure already classified keeps its reason and Detail instead of being wrapped
            // again as Unknown.
            if (e is SourceException already)
                return already;
            switch (e)
            {
                // This timed-out case must stay above the general SocketException case, which
                // would otherwise catch it as Unreachable.
                case System.Net.Sockets.SocketException se when se.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut:
                case TimeoutException:
                    return new SourceException(FailureReason.Timeout, null, error, null);
                case System.Net.Sockets.SocketException:
                    return new SourceException(FailureReason.Unreachable, null, error, null);
                case System.Threading.Tasks.TaskCanceledException when e.InnerException is TimeoutException:
                    // A cancellation counts only when it wraps a timeout, as an HttpClient
                    // deadline does; any other cancellation is left to the rest of the chain.
                    return new SourceException(FailureReason.Timeout, null, error, null);
                case System.Net.Http.HttpRequestException hre:
                    switch (hre.HttpRequestError)
                    {
                        case System.Net.Http.HttpRequestError.NameResolutionError:
                        case System.Net.Http.HttpRequestError.ConnectionError:
                            return new SourceException(FailureReason.Unreachable, null, error, null);
                    }
                    // Other HTTP errors decide nothing here; the walk goes on to the inner
                    // exception, such as a SocketException underneath.
                    break;
                case FileNotFoundException:
                case DirectoryNotFoundException:
                    return new SourceException(FailureReason.NotFound, null, error, null);
                case UnauthorizedAccessException:
                    return new SourceException(FailureReason.AccessDenied, null, error, null);
            }
        }
        // Nothing in the chain was recognised, so the reason is Unknown and carries no Detail.
        return new SourceException(FailureReason.Unknown, null, error, null);
    }
}
