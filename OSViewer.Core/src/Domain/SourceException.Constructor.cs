namespace OSViewer.Core.Domain;

public sealed partial class SourceException
{
    /// <param name="trustFingerprint">The presented host key or certificate pin, kept as <see cref="Detail"/>.</param>
    public SourceException(FailureReason reason, string? message = null, Exception? cause = null,
        string? trustFingerprint = null)
        : base(message ?? reason.ToString(), cause)
    {
        Reason = reason;
        Detail = trustFingerprint;
    }
}
