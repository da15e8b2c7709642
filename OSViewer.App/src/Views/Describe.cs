/*
 * Turns domain values into localized display strings for the views. Error classifies any exception
 * through SourceException.From and maps its failure reason to a message key. Trust picks title and
 * message keys by prompt kind, filling in the presented value and, for a changed certificate, the
 * previous one. SourceTitle prefers a non-blank user name and otherwise defers to
 * DefaultSourceTitle, while SourceDetail builds the connection line with PathPart.
 */
using OSViewer.App.Services;
using OSViewer.Core.Domain;
using OSViewer.Core.UseCases;

namespace OSViewer.App.Views;

/// <summary>Human descriptions of domain values.</summary>
public static class Describe
{
    /// <summary>
    /// Unreachable and ConnectionLost share one message; any reason not listed here, including enum
    /// members added later, shows the generic unknown-error text.
    /// </summary>
    public static string Error(Exception error) => SourceException.From(error).Reason switch
    {
        FailureReason.AuthenticationFailed => Loc.Get("error_auth"),
        FailureReason.Unreachable or FailureReason.ConnectionLost => Loc.Get("error_unreachable"),
        FailureReason.Timeout => Loc.Get("error_timeout"),
        FailureReason.NotFound => Loc.Get("error_not_found"),
        FailureReason.AccessDenied => Loc.Get("error_access_denied"),
        FailureReason.ShareNameRequired => Loc.Get("error_share_name_required"),
        FailureReason.StorageFull => Loc.Get("error_storage_full"),
        FailureReason.InsecureConnection => Loc.Get("error_insecure_connection"),
        FailureReason.Unsupported => Loc.Get("error_unsupported"),
        FailureReason.Protocol => Loc.Get("error_protocol"),
        _ => Loc.Get("error_unknown")
    };

    /// <summary>A trust-on-first-use prompt resolved into localized title and message text.</summary>
    public static (string Title, string Message) Trust(TrustPrompt prompt) => prompt.Kind switch
    {
        TrustPromptKind.HostKeyChanged => (Loc.Get("hostkey_title"), Loc.Format("hostkey_message", prompt.Presented)),
        TrustPromptKind.CertificateChanged => (Loc.Get("cert_changed_title"), Loc.Format("cert_changed_message", prompt.Previous ?? "", prompt.Presented)),
        _ => (Loc.Get("cert_title"), Loc.Format("cert_message", prompt.Presented))
    };

    /// <summary>The name a source shows everywhere by default.</summary>
    public static string SourceTitle(Source source)
        => string.IsNullOrWhiteSpace(source.Name) ? DefaultSourceTitle(source) : source.Name;

    /// <summary>What a source shows until the user names it.</summary>
    public static string DefaultSourceTitle(Source source)
    {
        // A local source with Id -1 or an empty path gets the generic local label. Otherwise
        // trailing separators are trimmed so the last folder gives the title, e.g. "D:\Movies\"
        // becomes "D:\Movies" and shows "Movies".
        if (source.Type == SourceType.Local)
            return source.Id == -1 ? Loc.Get("source_local")
                : string.IsNullOrEmpty(source.Path) ? Loc.Get("source_local")
                : Path.GetFileName(source.Path.TrimEnd('\\', '/'));
        // Every non-local type shows its DisplayName unchanged.
        return source.DisplayName;
    }

    /// <summary>A source's connection detail for its card and manager, which otherwise look identical.</summary>
    public static string SourceDetail(Source source) => source.Type switch
    {
        SourceType.Local when source.Id == -1 => Loc.Get("source_local_detail"),
        SourceType.Local => source.Path,
        SourceType.Dlna => Loc.Get("source_dlna_detail"),
        SourceType.Http => source.Host + PathPart(source.Path),
        _ => $"{source.Type.ToString().ToUpperInvariant()} · {source.Host}{PathPart(source.Path)}"
    };

    /// <summary>
    /// An empty path adds nothing; otherwise all leading slashes collapse into one, so "share/x"
    /// and "//share/x" both give "/share/x".
    /// </summary>
    private static string PathPart(string path) => string.IsNullOrEmpty(path) ? "" : "/" + path.TrimStart('/');
}
