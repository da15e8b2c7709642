using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

/// <summary>
/// Turns WAV bytes into a Transcript, or null, with an optional language.
/// </summary>
public interface ISpeechRecognizer
{
    Task<Transcript?> TranscribeAsync(byte[] wav, string? language, CancellationToken ct);
}
