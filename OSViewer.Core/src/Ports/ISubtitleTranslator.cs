namespace OSViewer.Core.Ports;

/// <summary>
/// Translates one text into a target language, given prior lines; the result may be null.
/// </summary>
public interface ISubtitleTranslator
{
    Task<string?> TranslateAsync(string text, IReadOnlyList<PriorLine> previous, string targetLanguage, CancellationToken ct);
}
