namespace OSViewer.Ai;

/// <summary>A run of speech samples with its start and end in microseconds.</summary>
public sealed record SpeechChunk(long StartUs, long EndUs, short[] Samples)
{
    /// <summary>
    /// Integer division truncates: 1999 µs gives 1 ms.
    /// </summary>
    public long StartMs => StartUs / 1000;

    public long EndMs => EndUs / 1000;
}
