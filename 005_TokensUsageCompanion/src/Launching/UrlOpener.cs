using System.Diagnostics;
using TokensUsage.Companion.Logging;

namespace TokensUsage.Companion.Launching;

/// <summary>Opens a URL in the default browser: shell execute on Windows, <c>open</c> on macOS,
/// <c>xdg-open</c> elsewhere.</summary>
public sealed class UrlOpener(IProcessStarter starter, ICompanionLog log)
{
    public bool Open(Uri uri)
    {
        var url = uri.AbsoluteUri;
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(url) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [url]);
        var started = starter.Start(startInfo);
        if (!started)
        {
            log.Warn($"Could not open {url}");
        }

        return started;
    }
}
