namespace OSViewer.Ai;

/// <summary>
/// A service answered with an error status. The message is the body it sent, so a rejection
/// such as "audio input is not supported" can be told apart (LiveSubtitleError.Classify).
/// </summary>
public sealed class AiServiceException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
