/*
 * Reports the cursor position as a nullable Avalonia PixelPoint in pixel coordinates.
 */
using Avalonia;

namespace TokensUsage.Companion.Ui;

public interface ICursorLocator
{
    PixelPoint? GetCursor();
}
