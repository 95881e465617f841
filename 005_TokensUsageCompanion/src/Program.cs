using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TokensUsage.Companion.Configuration;
using TokensUsage.Companion.Logging;

namespace TokensUsage.Companion;

/// <summary>Point d'entrée : l'outil vit dans la barre, sans fenêtre ni Dock.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Une seule instance : une seconde s'arrête aussitôt.
        // One per user: on Linux and macOS a "session" is the terminal's, so the login entry and a
        // copy started from a terminal would not see each other; Windows keeps its login session.
        using var guard = new System.Threading.Mutex(true, MutexName, new System.Threading.NamedWaitHandleOptions { CurrentSessionOnly = OperatingSystem.IsWindows() }, out var alone);

        // The mutex is requested already owned; if another process holds it, this copy exits with
        // 0 before creating any UI.
        if (!alone)
        {
            return 0;
        }

        var log = new FileCompanionLog(Path.Combine(CompanionPaths.CurrentDirectory(), "companion.log"));

        CompanionApp.Log = log;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Warn("Unhandled exception", e.ExceptionObject as Exception);

        try
        {
            // With OnExplicitShutdown, closing the panel never ends the process; only Quit does.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, lifetime => lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception ex)
        {
            log.Warn("Companion failed to run", ex);
            // A startup or run failure is logged and reported as exit code 1.
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CompanionApp>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions
            {
                ShowInDock = false,
            });

    private const string MutexName = "TokensUsage.Companion";
}
