using System.Net.Http;

namespace OSViewer.Ai;

/// <summary>
/// 라이브 자막이 멈췄을 때 말풍선에서 하는 일은 하나다 — "멈췄습니다" + [다시 시작].
/// 무엇이 잘못됐는지는 새 봉사자를 만들지 않고 이 분류가 맡는다.
/// </summary>
public sealed record LiveSubtitleError(LiveSubtitleErrorKind Kind, int? Status, Exception Exception)
{
    /// <summary>
    /// Arm order matters. The audio check must come before the general AiServiceException arm, or a
    /// 400 rejection becomes Http. The timeout arm must come before Network, so a wrapped
    /// TimeoutException is not reported as Network.
    /// </summary>
    public static LiveSubtitleError Classify(Exception error) => error switch
    {
        AiServiceException e when RejectsAudio(e) => new(LiveSubtitleErrorKind.AudioNotSupported, e.Status, e),
        AiServiceException e => new(e.Status is 401 or 403 ? LiveSubtitleErrorKind.Unauthorized
                                  : e.Status == 404 ? LiveSubtitleErrorKind.NotFound
                                  : e.Status == 429 ? LiveSubtitleErrorKind.RateLimited
                                  : LiveSubtitleErrorKind.Http, e.Status, e),
        // TimeoutException도 잡아야 한다 — 모델 적재를 기다리다 말풍선이 넘기는 시한은
        // 타임아웃이었을 수 있어도 HttpRequestException은 아니다. 이걸 기타로 흘리면
        // 봉사자가 "멈췄어요"라고 적고 [다시 시작]을 보여 준다.
        TimeoutException or { InnerException: TimeoutException }
            => new(LiveSubtitleErrorKind.Timeout, null, error),
        HttpRequestException or IOException => new(LiveSubtitleErrorKind.Network, null, error),
        _ => new(LiveSubtitleErrorKind.Other, null, error)
    };

    /// <summary>"audio input is not supported" — vLLM은 400으로 답한다. 404와 같은 벽이다.</summary>
    private static bool RejectsAudio(AiServiceException e)
    {
        // The match ignores case, and any status whose message holds both words counts.
        var body = e.Message.ToLowerInvariant();
        return body.Contains("audio") && body.Contains("support");
    }
}
