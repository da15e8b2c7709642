/*
 * Translates WAV bytes into text in a target language, given previous strings; the result may be
 * null.
 */
namespace OSViewer.Core.Ports;

public interface ISpeechTranslator
{
    Task<string?> TranslateAsync(byte[] wav, IReadOnlyList<string> previous, string targetLanguage, CancellationToken ct);
}
