using Avalonia.Media;

namespace TokensUsage.Companion.Ui;

/// <summary>
/// A showcase color set, mirrored from design_handoff/reference/Panel.jsx §1.
///
/// Field names are deliberately short and design-owned: the approved showcase renders
/// ~40 bindings to these fields, and ported them one at a time. Do not reorder or
/// reinterpret them without checking the showcase JSX.
/// </summary>
public sealed record Palette(
    bool Dark,
    Color Card,
    Color Glass,
    Color Edge,
    Color Hair,
    Color Ink,
    Color Body,
    Color Label,
    Color Primary,
    Color PrimaryOn,
    Color OkDot,
    Color OkInk,
    Color Amber,
    Color Red,
    Color Chart,
    Color ChartSoft,
    Color Well,
    Color Track,
    Color Secondary,
    Color ChipOk,
    Color ChipAmber,
    Color ChipRed,
    Color ReasonBg)
{
    /// <summary>Light palette, verbatim from the showcase.</summary>
    public static Palette Light { get; } = new(
        Dark: false,
        Card: Color.Parse("#f5f5f7"),
        Glass: Color.FromArgb(0xA8, 0xF6, 0xF6, 0xF8),
        Edge: Color.FromArgb(0xBF, 0xFF, 0xFF, 0xFF),
        Hair: Color.FromArgb(0x1A, 0, 0, 0),
        Ink: Color.Parse("#1d1d1f"),
        Body: Color.Parse("#3a3a3c"),
        Label: Color.Parse("#5f5f64"),
        Primary: Color.Parse("#007d4c"),
        PrimaryOn: Color.Parse("#ffffff"),
        OkDot: Color.Parse("#1f9d55"),
        OkInk: Color.Parse("#006b41"),
        Amber: Color.Parse("#9a4a07"),
        Red: Color.Parse("#b12a26"),
        Chart: Color.Parse("#306a92"),
        ChartSoft: Color.FromArgb(0x66, 0x30, 0x6a, 0x92),
        Well: Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF),
        Track: Color.FromArgb(0x14, 0, 0, 0),
        Secondary: Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF),
        ChipOk: Color.FromArgb(0x1A, 0x00, 0x7d, 0x4c),
        ChipAmber: Color.FromArgb(0x1A, 0xb4, 0x53, 0x09),
        ChipRed: Color.FromArgb(0x1A, 0xb1, 0x2a, 0x26),
        ReasonBg: Color.FromArgb(0x12, 0xb4, 0x53, 0x09));

    /// <summary>
    /// Dark palette, verbatim from <c>design_handoff/reference/Panel.jsx</c> Pal.js §1.
    /// This is a SEPARATE Pal color set, not a darkened render of <see cref="Light"/>.
    /// Type ramp, radii, spacing, shadows and chart interpolation are NOT recolored here
    /// and must not diverge from Light (PanelTokens / PanelShadow are theme-independent).
    /// </summary>
    public static Palette DarkTheme { get; } = new(
        Dark: true,
        Card: Color.Parse("#1c1f26"),
        Glass: Color.FromArgb(0x94, 0x1e, 0x20, 0x26),
        Edge: Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF),
        Hair: Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF),
        Ink: Color.Parse("#f5f5f7"),
        Body: Color.Parse("#d1d1d6"),
        Label: Color.Parse("#a8a8ad"),
        Primary: Color.Parse("#3ee0a8"),
        PrimaryOn: Color.Parse("#06231f"),
        OkDot: Color.Parse("#3ee0a8"),
        OkInk: Color.Parse("#3ee0a8"),
        Amber: Color.Parse("#f0a142"),
        Red: Color.Parse("#e8807c"),
        Chart: Color.Parse("#2bb98a"),
        ChartSoft: Color.FromArgb(0x6B, 0x2b, 0xb9, 0x8a),
        Well: Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF),
        Track: Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF),
        Secondary: Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF),
        ChipOk: Color.FromArgb(0x24, 0x3e, 0xe0, 0xa8),
        ChipAmber: Color.FromArgb(0x29, 0xf0, 0xa1, 0x42),
        ChipRed: Color.FromArgb(0x29, 0xe3, 0x71, 0x6d),
        ReasonBg: Color.FromArgb(0x1A, 0xf0, 0xa1, 0x42));

    /// <summary>
    /// Both sets are static singletons, so every caller gets the same instance; a record's value
    /// equality also makes two lookups for the same theme compare equal. Light and DarkTheme must
    /// keep the same fields, so a field added to the record has to be filled in both sets.
    /// </summary>
    public static Palette For(bool dark) => dark ? DarkTheme : Light;
}
