using System.Runtime.InteropServices;
using Avalonia;

namespace TokensUsage.Companion.Ui;

/// <summary>
/// The pointer's screen position where the system tells it (Windows); elsewhere null, and the
/// panel takes its fallback place.
/// </summary>
public sealed class SystemCursorLocator : ICursorLocator
{
    public PixelPoint? GetCursor() =>
        OperatingSystem.IsWindows() && GetCursorPos(out var point) ? new PixelPoint(point.X, point.Y) : null;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);
}
