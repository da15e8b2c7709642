namespace OSViewer.Ai;

/// <summary>
/// Plain http to an address outside the home network: the key and the audio would cross the
/// internet unencrypted, so the connection is refused before it is made.
/// </summary>
public sealed class AiInsecureConnectionException(string host)
    : IOException("HTTPS required: " + host);
