using System.Text;

namespace OSViewer.Core.Text;

/// <summary>Turns the encoding names the settings offer into encodings, legacy code pages included.</summary>
public static class CharsetNames
{
    static CharsetNames() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Null when the name is not known.</summary>
    public static Encoding? Resolve(string name)
    {
        try
        {
            // .NET knows Korean Windows' code page by number, not by the name "CP949".
            return name.Trim().Equals("CP949", StringComparison.OrdinalIgnoreCase)
                ? Encoding.GetEncoding(949)
                : Encoding.GetEncoding(name.Trim());
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The culture's legacy (ANSI) code page, Windows-1252 when it has none.</summary>
    internal static Encoding Legacy(System.Globalization.CultureInfo culture)
    {
        try { return Encoding.GetEncoding(culture.TextInfo.ANSICodePage); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException) { return Encoding.GetEncoding(1252); }
    }
}
