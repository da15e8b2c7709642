using System.Xml;

namespace OSViewer.Remote.Internal;

/// <summary>
/// Single point of configuration for reading DIDL and DAAP responses from untrusted LAN devices, so no caller can accidentally enable DTD processing or external resolution.
/// </summary>
internal static class SafeXml
{
    /// <summary>
    /// A new settings object on every call, so a caller that edits the returned settings affects no
    /// other reader.
    /// </summary>
    public static XmlReaderSettings Settings(bool async) => new()
    {
        Async = async,
        // DTDs are ignored and nothing is resolved, so a device cannot pull in external entities.
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CloseInput = false,
        // Caps how much text entities may expand to, so no field can be inflated past any sane size.
        MaxCharactersFromEntities = 1024,
    };

    public static XmlReader Create(Stream input, bool async = true) =>
        XmlReader.Create(input, Settings(async));

    public static XmlReader Create(string xml) =>
        XmlReader.Create(new StringReader(xml), Settings(false));
}
