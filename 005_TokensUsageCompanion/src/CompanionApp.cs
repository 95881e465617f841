using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using TokensUsage.Companion.Configuration;
using TokensUsage.Companion.Launching;
using TokensUsage.Companion.Logging;
using TokensUsage.Companion.Monitoring;
using TokensUsage.Companion.Ui;

namespace TokensUsage.Companion;

/// <summary>
/// Le composant racine. Il ne contient pas de logique métier : il assemble les pièces, démarre
/// l'icône, la source de données et la boucle de fond, puis les ferme proprement.
/// </summary>
public sealed class CompanionApp : Application
{
    /// <summary>
    /// Empêche de rouvrir le panneau juste après l'avoir fermé.
    /// </summary>
    private readonly PanelReopenGuard _reopenGuard = new();

    /// <summary>
    /// Annule la boucle de sondage qui tourne en arrière-plan.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Trace du service. Un espion de test s'installe avant le lancement par <see cref="Log"/>.
    /// </summary>
    public static ICompanionLog Log { get; set; } = NullCompanionLog.Instance;

    private ICompanionLog _log = NullCompanionLog.Instance;
    private string _configPath = CompanionConfig.DefaultPath();

    /// <summary>
    /// Réglages en vigueur : chargés au démarrage, remplacés par ceux que l'on enregistre, et donc
    /// les seuls que la fenêtre, l'icône et le lien de sondage doivent regarder.
    /// </summary>
    private CompanionSettings _settings = CompanionSettings.Default;

    private HttpClient? _http;
    private ProbeMonitor? _monitor;
    private ProbeApiClient? _api;
    private Task _monitorTask = Task.CompletedTask;
    private bool _quitting;

    private TrayController? _tray;

    /// <summary>
    /// S'enregistre dans <c>companion.json</c>. Le sondeur n'est pas informé : il lit le réglage
    /// au prochain passage.
    /// </summary>
    private void SavePreferences(CompanionSettings updated)
    {
        // The field is replaced before the write, so the new settings take effect in this session
        // even when saving to disk fails; the tray and the poller read this field through their
        // getters.
        var startWithSystemChanged = updated.StartWithSystem != _settings.StartWithSystem;
        _settings = updated;
        if (startWithSystemChanged)
        {
            ApplyStartWithSystem();
        }

        try
        {
            CompanionConfig.Save(_configPath, updated);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("Could not save companion.json", ex);
        }
    }

    /// <summary>Makes the login entry follow the StartWithSystem setting.</summary>
    private void ApplyStartWithSystem() =>
        StartWithSystem.Apply(
            _settings.StartWithSystem,
            ProbeLauncherFactory.CurrentPlatform(),
            StartWithSystem.CurrentCommand(),
            _log);

    private PanelWindow? _panel;
    private Texts _texts = new(System.Globalization.CultureInfo.CurrentUICulture);

    public override void Initialize()
    {
        // Le Companion n'a ni documents ni fenêtre principale : il ne vit que dans la barre.
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        RequestedThemeVariant = ThemeVariant.Default;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Start(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _log = Log;
        _settings = CompanionConfig.Load(_configPath, _log);
        _texts = new Texts(System.Globalization.CultureInfo.CurrentUICulture);
        ApplyStartWithSystem();

        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
        })
        {
            // The base address is fixed from the settings loaded at startup; a ProbeUrl saved
            // later does not change this client.
            BaseAddress = _settings.ProbeUrl,
        };

        _api = new ProbeApiClient(_http, _log);
        // The lambda reads the field on each pass, so a saved AutoStartProbe change is picked up
        // without rebuilding the monitor.
        _monitor = new ProbeMonitor(_http, ProbeLauncherFactory.Create(), () => _settings.AutoStartProbe, log: _log);
        _tray = new TrayController(
            _texts,
            _api,
            () => _settings,
            SavePreferences,
            TogglePanel,
            () => Quit(desktop));
        TrayIcon.SetIcons(this, new TrayIcons { _tray.Icon });

        // The handler is attached before the loop starts so the very first poll result reaches the
        // tray.
        _monitor.Polled += _tray.Update;

        _log.Info("Companion started");
        // L'annulation du jeton est la seule façon d'arrêter ce sondage de toute façon : le lui
        // transmettre n'ajoute rien et laisse une exception non observée dans la tâche sur le
        // chemin où l'arrêt court contre le premier passage.
        _monitorTask = Task.Run(() => _monitor.RunAsync(_stop.Token));
    }

    private void TogglePanel()
    {
        if (_panel is not null)
        {
            _panel.Close();
            return;
        }

        if (_monitor is null || _api is null)
        {
            return;
        }

        // This stops the same click that closed the panel from immediately opening it again.
        if (_reopenGuard.Blocks(Environment.TickCount64))
        {
            return;
        }

        var dark = ActualThemeVariant == ThemeVariant.Dark;
        var opener = new UrlOpener(new ProcessStarter(), _log);
        var panel = new PanelWindow(
            _texts,
            Palette.For(dark),
            _monitor,
            _api,
            () => opener.Open(_settings.ProbeUrl),
            new SystemCursorLocator());

        // Clearing the field lets the next toggle build a fresh panel, and the close time feeds
        // the reopen guard.
        panel.Closed += (_, _) =>
        {
            _panel = null;
            _reopenGuard.MarkClosed(Environment.TickCount64);
        };
        _panel = panel;
        panel.Show();
        panel.Activate();
    }

    private void Quit(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Fire and forget: QuitAsync handles its own failures and always ends with Shutdown.
        _ = QuitAsync(desktop);
    }
    private async Task QuitAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The flag is set before the first await, so a second quit request made during the wait
        // returns at once.
        if (_quitting)
        {
            return;
        }

        _quitting = true;

        _log.Info("Companion stopping");
        _stop.Cancel();
        _panel?.Close();

        try
        {
            // Waits at most five seconds; a timeout raises TimeoutException, which is logged, and
            // shutdown carries on.
            await _monitorTask.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            // Cancellation is the expected way for the loop to end, so it is not logged.
            if (ex is not OperationCanceledException)
            {
                _log.Warn($"The monitor did not stop cleanly ({ex.GetType().Name})", null);
            }
        }

        try
        {
            try
            {
                _tray?.Dispose();
                _http?.Dispose();
            }
            catch (Exception ex)
            {
                _log.Warn($"Could not release resources on exit ({ex.GetType().Name})", null);
            }
        }
        finally
        {
            // The lifetime uses OnExplicitShutdown, so this call is the only thing that ends the
            // app, and it runs even if releasing resources fails.
            desktop.Shutdown();
        }
    }
}
