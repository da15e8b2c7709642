namespace OSViewer.Core.Ports;

/// <summary>A stored thumbnail image; Stamp changes whenever the image is replaced.</summary>
public sealed record ThumbnailFile(string Path, long Stamp);
