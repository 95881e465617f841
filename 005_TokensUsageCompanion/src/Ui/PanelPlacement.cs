using Avalonia;

namespace TokensUsage.Companion.Ui;

/// <summary>Where the panel opens, always inside the screen's work area.</summary>
public static class PanelPlacement
{
    /// <summary>Gap kept to the tray point and to the work area's edges, in pixels.</summary>
    public const int Margin = 8;

    /// <summary>
    /// Centred on the tray point horizontally; above it when the point is in the lower half of
    /// the work area (a bottom taskbar), below it otherwise (a top bar); then clamped inside.
    /// </summary>
    public static PixelPoint Compute(PixelPoint point, PixelSize size, PixelRect workArea)
    {
        var x = point.X - (size.Width / 2);
        var y = point.Y > workArea.Y + (workArea.Height / 2)
            ? point.Y - size.Height - Margin
            : point.Y + Margin;
        return Clamp(x, y, size, workArea);
    }

    /// <summary>With no tray point: the top-right corner under the menu bar on macOS, the
    /// bottom-right corner above the taskbar elsewhere.</summary>
    public static PixelPoint Fallback(PixelSize size, PixelRect workArea, bool isMacOS)
    {
        var x = workArea.Right - size.Width - Margin;
        var y = isMacOS ? workArea.Y + Margin : workArea.Bottom - size.Height - Margin;
        return Clamp(x, y, size, workArea);
    }

    private static PixelPoint Clamp(int x, int y, PixelSize size, PixelRect workArea) =>
        new(
            Math.Max(workArea.X + Margin, Math.Min(x, workArea.Right - size.Width - Margin)),
            Math.Max(workArea.Y + Margin, Math.Min(y, workArea.Bottom - size.Height - Margin)));
}
