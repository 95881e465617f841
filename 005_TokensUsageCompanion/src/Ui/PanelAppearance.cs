using Avalonia.Controls;
using Avalonia.Media;

namespace TokensUsage.Companion.Ui;

/// <summary>
/// What the panel window itself looks like: its backdrop and its shape.
///
/// <para>
/// This is window appearance, not theme. It does not read
/// <c>design_handoff/reference/</c> — that reference has no materials and no window radius.
/// It therefore changes only the application window; the tray panel and sign-in
/// dialog keep their opaque background, and a transparent background outside this window
/// would be a correctness bug with nothing drawing behind it.
/// </para>
///
/// <para>
/// <b>Radius.</b> 14 is <c>radius.window</c>, shared with the sign-in dialog. But an
/// Avalonia window only gets round corners when the platform draws them. The showcase sits
/// on a 420 CSS-px desktop with no window chrome, and Windows 11 rounds every window the
/// compositor owns — blurred or not — so the number on Windows 11 is behaviour, not styling:
/// asking for 14 would land on top of the system's 8. Pre-11 Windows and Linux do not draw
/// a window radius. So the panel defers to the system <i>if</i> the system rounds corners at
/// all, and uses 14 only when it does not. 14/8 are still constants, but they are the deck's
/// constants — placed deliberately, no longer derived from a required platform fact.
/// </para>
/// </summary>
public readonly record struct PanelSurface(Color Background, double CornerRadius, bool Blurred);

/// <summary>
/// Pure decisions about the window surface, with no window state held here; the window code asks
/// for a level and a surface and applies the result.
/// </summary>
public static class PanelAppearance
{
    /// <summary>radius.window (design_handoff/reference/Panel.jsx).</summary>
    public const double DesignCornerRadius = 14;

    /// <summary>
    /// The Windows 11 window radius. The system has already decided where a compositor
    /// owns the corners; reasserting <see cref="DesignCornerRadius"/> would double it.
    /// </summary>
    public const double SystemCornerRadius = 8;

    /// <summary>Priority order built by <c>PanelWindow.TryApplyBackground</c> (AcrylicBlur, Blur, Transparent, None).</summary>
    public static IReadOnlyList<WindowTransparencyLevel> RequestedLevels { get; } =
    [
        WindowTransparencyLevel.AcrylicBlur,
        WindowTransparencyLevel.Blur,
        WindowTransparencyLevel.Transparent,
        WindowTransparencyLevel.None,
    ];

    /// <summary>
    /// The blurred backdrop: the compositor's blur is what shows through.
    /// <para>
    /// Mica is blurred by definition: the colour behind the window is a blur, not a flat colour.
    /// </para>
    /// </summary>
    public static bool IsBlur(WindowTransparencyLevel level) =>
        level == WindowTransparencyLevel.AcrylicBlur || level == WindowTransparencyLevel.Mica || level == WindowTransparencyLevel.Blur;

    /// <summary>
    /// The surface for an acquired backdrop — not a request.
    ///
    /// <para>
    /// <c>ExtendClientAreaToDecorationsHint</c> is what lets the deck's rounded corners and
    /// its 36px header strip replace the system caption, so on every Linux WM — no Wayland
    /// compositor ships server-side decorations for Avalonia's window — there is no caption
    /// and no corner radius to speak of. On Windows 10 there is no system corner radius
    /// either. Where the system rounds corners, its radius is used; otherwise the showcase's
    /// 14px radius is applied only to a transparent window. On a transparent
    /// window the padding ring exposes the layer below the client area, so clipping into it is
    /// what makes the actual window shape rounded — on a solid window that ring is the panel's
    /// own background and not where the corner lies.
    /// </para>
    ///
    /// <para>
    /// Any level that is not a blur gets the opaque card colour rather than the glass colour.
    /// </para>
    /// </summary>
    public static PanelSurface Resolve(
        WindowTransparencyLevel level, Palette palette, bool systemRoundsCorners)
    {
        // Only AcrylicBlur, Mica and Blur count as blurred. Transparent and None fall through to
        // the opaque card colour, so a plain transparent window never shows the translucent glass
        // colour over an unblurred desktop.
        var blurred = IsBlur(level);
        var background = blurred ? palette.Glass : palette.Card;
        // The system radius wins on any level, even None, because the compositor rounds those
        // corners regardless. Without system rounding, only Transparent gets 14; AcrylicBlur,
        // Blur, Mica and None get 0. For example, Windows 10 with Transparent gives 14, and
        // Windows 11 with None gives 8.
        var radius = systemRoundsCorners
            ? SystemCornerRadius
            : level == WindowTransparencyLevel.Transparent
                ? DesignCornerRadius
                : 0;
        // Blurred is carried alongside the colour so callers need not re-derive it from the level.
        return new PanelSurface(background, radius, blurred);
    }

    /// <summary>
    /// Before the backdrop is applied: the wallpaper has not been sampled yet, so there is
    /// nothing transparent or blurred to show — and an empty window, flashing on launch, is
    /// the one thing this ladder must never produce.
    /// <para>
    /// Applied only when there is no backdrop to resolve at all — see
    /// <c>PanelWindow.OnWindowOpened</c>. <c>WindowTransparencyLevelHint</c> resolves
    /// asynchronously, and the showcase paints nothing that changes with the surface kind, so
    /// applying a placeholder there only throws it away.
    /// </para>
    /// </summary>
    public static PanelSurface Initial(Palette palette) =>
        new(palette.Card, 0, false);

    /// <summary>
    /// The OS draws window corners when the system will round ours: Windows 11 and later.
    /// Everywhere else — Windows 10, Linux — a window shape is the panel's own job.
    /// </summary>
    public static bool SystemRoundsCorners() => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
}
