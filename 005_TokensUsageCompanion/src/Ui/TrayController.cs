using Avalonia.Controls;
using Avalonia.Threading;
using TokensUsage.Companion.Configuration;
using TokensUsage.Companion.Monitoring;

namespace TokensUsage.Companion.Ui;

/// <summary>Owns the tray icon and its menu and reflects the probe's state through
/// it.</summary>
public sealed class TrayController : IDisposable
{
    private readonly Texts _texts;
    private readonly PanelFormat _format;
    private readonly ProbeApiClient _api;
    private readonly Action _togglePanel;
    private readonly Action<CompanionSettings> _savePreferences;
    private readonly Func<CompanionSettings> _settings;
    private readonly bool _templateIcon;
    private readonly TrayIcon _tray;
    private readonly Dictionary<ProbeState, WindowIcon> _icons = [];
    private ProbeState? _shownState;
    private bool _shownPending;

    // Generation counter for the tooltip's two-part update. An older summary request still
    // in flight must not overwrite the label written by a newer update, so only the latest
    // version may write the full tooltip.
    private int _tooltipVersion;

    public TrayController(
        Texts texts, ProbeApiClient api, Func<CompanionSettings> settings,
        Action<CompanionSettings> savePreferences, Action togglePanel, Action exit,
        bool? templateIcon = null)
    {
        // A template icon on macOS, where the menu bar tints it; full colour elsewhere.
        // The override lets a caller choose either.
        _templateIcon = templateIcon ?? OperatingSystem.IsMacOS();
        _texts = texts;
        _format = new PanelFormat(texts);
        _api = api;
        _settings = settings;
        _savePreferences = savePreferences;
        _togglePanel = togglePanel;

        var openPanel = new NativeMenuItem(texts["Menu_OpenPanel"]);
        openPanel.Click += (_, _) => _togglePanel(); // the same action as a left-click

        // A toggle shows its state as a check mark; both preferences go through the same
        // save path, with the check mark following the saved value.
        var startWithSystem = new NativeMenuItem(texts["Menu_StartWithSystem"])
        {
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = settings().StartWithSystem,
        };
        startWithSystem.Click += (_, _) =>
        {
            // The flip is computed from the current settings, not from the check mark, so the mark
            // cannot drift from the saved value.
            var updated = _settings() with { StartWithSystem = !_settings().StartWithSystem };
            startWithSystem.IsChecked = updated.StartWithSystem;
            _savePreferences(updated);
        };

        var autoStart = new NativeMenuItem(texts["Menu_AutoStartProbe"])
        {
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = settings().AutoStartProbe,
        };
        autoStart.Click += (_, _) =>
        {
            var updated = _settings() with { AutoStartProbe = !_settings().AutoStartProbe };
            autoStart.IsChecked = updated.AutoStartProbe;
            _savePreferences(updated);
        };

        var exitItem = new NativeMenuItem(texts["Menu_Exit"]);
        exitItem.Click += (_, _) => exit();

        _tray = new TrayIcon
        {
            Menu =
            [
                openPanel,
                startWithSystem,
                autoStart,
                new NativeMenuItemSeparator(),
                exitItem,
            ],
            ToolTipText = texts["AppName"],
            Icon = IconFor(ProbeState.Down),
            IsVisible = true,
        };

        // On macOS the icon is marked as a template, so the menu bar tints it.
        if (_templateIcon)
        {
            MacOSProperties.SetIsTemplateIcon(_tray, true);
        }

        // A click on the tray icon toggles the panel.
        _tray.Clicked += (_, _) => _togglePanel();
    }

    /// <summary>The bytes the tray's icon is built from: a 44px template image
    /// (<see cref="IconFactory.CreateTemplatePng(ProbeState, int)"/>) or a 32px
    /// full-colour one.</summary>
    public static byte[] IconPng(ProbeState state, bool template) =>
        template
            ? IconFactory.CreateTemplatePng(state, IconFactory.TemplateSize)
            : IconFactory.CreatePng(state, 32);

    /// <summary>The underlying <see cref="TrayIcon"/>.</summary>
    public TrayIcon Icon => _tray;

    /// <summary>Thread-safe: called from the monitor's poll thread.</summary>
    public void Update(ProbeSnapshot snapshot) =>
        Dispatcher.UIThread.Post(() => _ = ApplyAsync(snapshot));

    /// <summary>Updates the icon when the state changes, shows the state in the tooltip
    /// at once, and then adds today's spend from the probe's summary.</summary>
    private async Task ApplyAsync(ProbeSnapshot snapshot)
    {
        // Pending is compared too, so leaving the checking state re-sets the icon even when State
        // itself is unchanged.
        if (_shownState != snapshot.State || _shownPending != snapshot.Pending)
        {
            _tray.Icon = IconFor(snapshot.State);
            _shownState = snapshot.State;
            _shownPending = snapshot.Pending;
        }

        var label = _texts[snapshot.Pending ? "State_Checking" : $"State_{snapshot.State}"];
        // Taken before the await: a later ApplyAsync bumps the counter, and this one then drops
        // its summary.
        var version = ++_tooltipVersion;
        // The state label is written at once, so the tooltip is right even if the summary never
        // arrives.
        _tray.ToolTipText = label;

        // While the state is still being checked, or the probe is down, there is no
        // summary to ask for.
        if (snapshot.Pending || snapshot.IsDown)
        {
            return;
        }

        // Not cancellable; a stale result is discarded by the version check instead.
        var summary = await _api.GetSummaryAsync(CancellationToken.None);
        // A failed summary (null) leaves the bare state label in place rather than clearing it.
        if (summary is not null && version == _tooltipVersion)
        {
            _tray.ToolTipText = _texts.Format(
                "Tray_Tooltip", label, _format.Usd(summary.TodayTotals.CostUsd));
        }
    }

    private WindowIcon IconFor(ProbeState state)
    {
        // One icon per state, built on first use and kept.
        if (!_icons.TryGetValue(state, out var icon))
        {
            // The stream is only needed while WindowIcon reads it; the icon is kept in the cache.
            using var stream = new MemoryStream(IconPng(state, _templateIcon));
            icon = new WindowIcon(stream);
            // Icons are keyed by state alone, because the template flag is fixed for this
            // controller's lifetime.
            _icons[state] = icon;
        }

        return icon;
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the tray before its resources are released.
        _tray.IsVisible = false;
        _tray.Dispose();
    }
}
