namespace OSViewer.Core.Ports;

/// <summary>
/// Lets callers decode a buffer's filled prefix without trimming it first.
/// </summary>
public interface ITextDecoding
{
    /// <summary>
    /// Interprets raw bytes as text. <paramref name="length"/> is how many of them count.
    /// </summary>
    string Decode(byte[] bytes, int length, string? encoding);
}
