namespace OSViewer.Core.Domain;

/// <summary>
/// User preferences: subtitle display (scale, encoding, color, background, border, position)
/// and the player's seek step and resume behaviour.
/// </summary>
public sealed record AppSettings
{
    /// <summary>User-selectable subtitle scale factors (70% – 200%).</summary>
    public static readonly IReadOnlyList<double> SubtitleScales = [0.7, 0.85, 1.0, 1.2, 1.4, 1.7, 2.0];

    /// <summary><see cref="SubtitleEncoding"/> value meaning "detect the file's encoding".</summary>
    public const string EncodingAuto = "auto";

    /// <summary>
    /// The first two SubtitleColors entries, by name.
    /// </summary>
    public const uint ColorWhite = 0xFFFFFFFF;
    public const uint ColorYellow = 0xFFFFE14D;

    /// <summary>Encodings the subtitle picker offers; <see cref="EncodingAuto"/> plus common ones.</summary>
    public static readonly IReadOnlyList<string> SelectableEncodings =
    [
        EncodingAuto,
        "UTF-8",
        "CP949",
        "Shift_JIS",
        "GB18030",
        "Big5",
        "windows-1251",
        "windows-1252",
        "windows-1256",
        "windows-874",
        "windows-1258",
    ];

    /// <summary>Subtitle text colors to choose from (white, yellow, light blue, light green).</summary>
    public static readonly IReadOnlyList<uint> SubtitleColors = [ColorWhite, ColorYellow, 0xFF7CE0FF, 0xFF9DFF9D];

    /// <summary>
    /// Unlike SelectableEncodings this list has no auto entry, so one of these names is always in
    /// use.
    /// </summary>
    public static readonly IReadOnlyList<string> FtpFileNameEncodings
        = ["CP949", "UTF-8", "Shift_JIS", "GB18030"];

    /// <summary>
    /// Keep this default one of the SubtitleScales entries so the picker can show it as selected.
    /// </summary>
    public double SubtitleScale { get; init; } = 1.0;
    public string SubtitleEncoding { get; init; } = EncodingAuto;
    public uint SubtitleColor { get; init; } = ColorWhite;
    public bool SubtitleBackground { get; init; }
    public double SubtitleBorder { get; init; } = 3.0;
    public int SubtitleMargin { get; init; } = 36;
    /// <summary>
    /// No initializer, so this starts at the enum's zero value, as ResumeMode below starts at Ask.
    /// </summary>
    public SubtitlePosition SubtitlePosition { get; init; }
    public bool KeepAssStyle { get; init; } = true;

    /// <summary>Subtitle font family; empty means the player's default.</summary>
    public string SubtitleFont { get; init; } = "";

    public int SeekStepSeconds { get; init; } = 10;
    public ResumeMode ResumeMode { get; init; }
    public bool AutoPlayNext { get; init; } = true;
    public bool ShowAllFiles { get; init; }
    public SortOrder SortOrder { get; init; } = SortOrder.NameAsc;
    public double TextScale { get; init; } = 1.0;

    /// <summary>Color/look tweaks for the picture; neutral by default.</summary>
    public PictureAdjustment Picture { get; init; } = new(0, 0, 0, 0);

    /// <summary>mpv hardware decoding. Off falls back to CPU decoding.</summary>
    public bool HardwareDecoding { get; init; } = true;

    /// <summary>Player playback volume, 0–100.</summary>
    public int Volume { get; init; } = 100;

    /// <summary>UI language: <c>"ko"</c>, <c>"en"</c>, or empty for the OS language.</summary>
    public string Language { get; init; } = "";
}

/// <summary>The player's live color tweaks, each in −5…5 with 0 meaning “as the source is”.</summary>
/// <param name="Warmth">Red↔blue balance (negative = cool, positive = warm).</param>
/// <param name="Saturation">Color intensity.</param>
/// <param name="Brightness">Overall lightness.</param>
/// <param name="Contrast">Difference between light and dark areas.</param>
public sealed record PictureAdjustment(int Warmth = 0, int Saturation = 0, int Brightness = 0, int Contrast = 0)
{
    /// <summary>Slider range each component is bounded by.</summary>
    public const int Min = -5, Max = 5;

    /// <summary>True when the look is the source's own colors, i.e. nothing needs applying.</summary>
    public bool IsNeutral => Warmth == 0 && Saturation == 0 && Brightness == 0 && Contrast == 0;

    /// <summary>libmpv <c>brightness</c> option. One notch = 3.</summary>
    public int MpvBrightness => Brightness * 3;

    /// <summary>libmpv <c>contrast</c> option. One notch = 8.</summary>
    public int MpvContrast => Contrast * 8;

    /// <summary>libmpv <c>saturation</c> option. One notch = 12.</summary>
    public int MpvSaturation => Saturation * 12;

    /// <summary>Per-channel <see cref="Warmth"/> multipliers: red and blue move 0.03 per notch in
    /// opposite directions, green a quarter of that along with red.</summary>
    public (double R, double G, double B) WarmthGains
    {
        // At the slider ends, ±5 gives mpv brightness ±15, contrast ±40 and saturation ±60.
        get
        {
            // Warmth 5 gives w = 0.15 and gains (1.15, 1.0375, 0.85); −5 gives (0.85, 0.9625,
            // 1.15), so every gain stays positive.
            var w = Warmth * 0.03;
            return (1 + w, 1 + w * 0.25, 1 - w);
        }
    }
}
