namespace OSViewer.Core.Domain;

/// <summary>
/// SelfHosted is the zero value, so a default AiVendor is SelfHosted.
/// </summary>
public enum AiVendor
{
    SelfHosted,
    OpenAi,
    Claude,
    Gemini,
    Grok,
}

// 프로토콜별 여분 필드의 키
public static class ExtraKeys
{
    public const string Domain = "domain";
    public const string Secure = "secure";
    public const string Encoding = "encoding";
    public const string HostKey = "hostKey";
    public const string CertPin = "certPin";
    public const string CertSeen = "certSeen";
}

/// <summary>
/// 사용자에게 보여도 안전한 실패 분류. 원시 예외 메시지·스택은 경계 밖이다.
/// </summary>
public enum FailureReason
{
    /// <summary>인증(로그인·비밀번호·토큰) 실패.</summary>
    AuthenticationFailed,
    Unreachable,
    /// <summary>An open connection dropped.</summary>
    ConnectionLost,
    Timeout,
    NotFound,
    AccessDenied,
    /// <summary>TLS 인증서가 신뢰되지 않는다.</summary>
    UntrustedCertificate,
    /// <summary>SSH 호스트 키가 이전과 다르다.</summary>
    HostKeyChanged,
    /// <summary>SMB 호스트는 연결됐지만 공유 이름이 필요하다.</summary>
    ShareNameRequired,
    /// <summary>저장 공간이 모자라다.</summary>
    StorageFull,
    InsecureConnection,
    /// <summary>해석하지 못하는 형식. 빈 목록으로 넘어가지 않고 이유를 드러낸다.</summary>
    Unsupported,
    /// <summary>프로토콜 오류. Message는 고정 문구이어야 하며 서버 응답 본문은 담지 않는다.</summary>
    Protocol,
    Unknown,
}

public enum LiveSubtitleMode
{
    OneStep,
    TwoStep,
}

public enum MediaKind { Folder, Video, Audio, Image, Document, Text, Subtitle, Other }

/// <summary>
/// Ask is the zero value, so an unset ResumeMode means Ask.
/// </summary>
public enum ResumeMode
{
    Ask,
    Always,
    Never,
}

/// <summary>
/// NameAsc is the zero value and therefore the default order.
/// </summary>
public enum SortOrder
{
    NameAsc,
    NameDesc,
    DateDesc,
    DateAsc,
    SizeDesc,
    SizeAsc,
}

/// <summary>
/// Local is the zero value, so a default SourceType is Local.
/// </summary>
public enum SourceType
{
    Local,
    Smb,
    Sftp,
    Ftp,
    WebDav,
    Dlna,
    Http,
}

public enum SubtitlePosition
{
    Bottom,
    Top,
}

public enum SubtitlePriority
{
    VideoFirst,
    AiFirst,
    Manual,
}

public enum VideoDecoder
{
    Auto,
    Software,
}
