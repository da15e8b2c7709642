using OSViewer.Core.Domain;

namespace OSViewer.Core.UseCases;

/// <summary>What to ask the user before trusting a server's key: the presented value and the one on record.</summary>
public sealed record TrustPrompt(TrustPromptKind Kind, string Presented, string? Previous)
{
    /// <summary>Null when the failure carries nothing to trust.</summary>
    public static TrustPrompt? Of(Source source, SourceException failure)
    {
        if (failure.TrustedExtra is not { } extra || failure.Detail is not { } presented) return null;
        var previous = source.Extra(extra);
        return extra == ExtraKeys.HostKey
            ? new TrustPrompt(TrustPromptKind.HostKeyChanged, presented, previous)
            : new TrustPrompt(previous is null ? TrustPromptKind.NewCertificate : TrustPromptKind.CertificateChanged, presented, previous);
    }
}
