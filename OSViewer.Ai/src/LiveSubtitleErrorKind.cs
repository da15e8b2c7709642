/*
 * Lists eight live subtitle error kinds; with no explicit values, each member's number follows
 * declaration order.
 */
using System.Text.Json;

namespace OSViewer.Ai
{
    public enum LiveSubtitleErrorKind
    {
        AudioNotSupported,
        Unauthorized,
        NotFound,
        RateLimited,
        Http,
        Timeout,
        Network,
        Other
    }
}
