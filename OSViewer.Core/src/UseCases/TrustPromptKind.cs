namespace OSViewer.Core.UseCases;

/// <summary>
/// Only the changed cases have something on record to compare against.
/// </summary>
public enum TrustPromptKind
{
    /// <summary>Host key on record and the server presents another.</summary>
    HostKeyChanged,

    /// <summary>Certificate on record and the server presents another.</summary>
    CertificateChanged,

    /// <summary>Nothing on record: this is a first meeting with the server.</summary>
    NewCertificate,
}
