/*
 * Holds a transcript's full text, timed segments and optional language.
 */
namespace OSViewer.Core.Ports;

public sealed record TranscriptSegment(long StartMs, long EndMs, string Text);
public sealed record Transcript(string Text, IReadOnlyList<TranscriptSegment> Segments, string? Language);
