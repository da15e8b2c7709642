namespace OSViewer.Core.Ports;

/// <summary>An earlier subtitle line and its translation, given to the translator as context.</summary>
public sealed record PriorLine(string Original, string Translation);
