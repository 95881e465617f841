using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TokensUsage.Companion.Launching;
using TokensUsage.Companion.Monitoring;

namespace TokensUsage.Companion.Ui;

/// <summary>The status panel window, shown from the tray. It is drawn bare, with no frame
/// of its own, and it relies on the system for its shape where the system offers one.
/// Whether it can is resolved on open (<see cref="PanelAppearance"/>), and the answer is
/// handed to <see cref="PanelView"/>.</summary>
public sealed class PanelWindow : Window
{
    public const double PanelWidth = 340;
    public const double MaxPanelHeight = 720;

    private readonly Palette _palette;
    private readonly Texts _texts;
    private readonly ProbeMonitor _monitor;
    private readonly ProbeApiClient _api;
    private readonly PanelView _view;
    private readonly Action _openDashboard;
    private readonly ICursorLocator _cursor;
    private readonly CancellationTokenSource _lifetime = new();

    private PanelData? _data;
    private string? _notice;
    private bool _refreshing;
    private bool _refreshAgain;

    // Where the tray clicked, and which screen's work area held it: the panel hangs off the
    // tray point rather than appearing at a fixed corner. Taken once on open.
    private PixelPoint? _anchor;
    private PixelRect _workArea;
    private bool _placed;

    public PanelWindow(
        Texts texts, Palette palette, ProbeMonitor monitor, ProbeApiClient api,
        Action openDashboard, ICursorLocator cursor)
    {
        _palette = palette;
        _texts = texts;
        _monitor = monitor;
        _api = api;
        _openDashboard = openDashboard;
        _cursor = cursor;

        Title = texts["AppName"];
        Width = PanelWidth;
        SizeToContent = SizeToContent.Height;
        MaxHeight = MaxPanelHeight;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;

        // No frame: the panel's shape is its own or the system's.
        WindowDecorations = WindowDecorations.None;

        // Placed by hand: the panel hangs off the tray point, computed against the work
        // area of the screen the cursor is on.
        WindowStartupLocation = WindowStartupLocation.Manual;

        // One theme for the whole panel, fixed from the palette rather than left to the
        // application's setting.
        RequestedThemeVariant = palette.Dark ? ThemeVariant.Dark : ThemeVariant.Light;

        _view = new PanelView(texts, palette);
        _view.OpenDashboardRequested += OnOpenDashboard;
        _view.ScanRequested += () => _ = ScanAsync();
        _view.StartProbeRequested += () => _ = StartProbeAsync();
        Content = _view;

        Background = Brushes.Transparent;

        // Ask for the system's rounded corners where the system draws them.
        if (PanelAppearance.SystemRoundsCorners())
        {
            Win32Properties.SetWindowCornerPreference(this, Win32Properties.WindowCornerPreference.Round);
        }
        TransparencyLevelHint = PanelAppearance.RequestedLevels;

        Opened += OnOpened;

        // A transient popover: it closes on losing focus.
        Deactivated += (_, _) => Close();
        // Escape is marked handled so it does not also reach other handlers.
        KeyDown += OnKeyDown;

        Closed += OnClosed;
        _monitor.Polled += OnPolled;
    }

    public PanelView View => _view;

    /// <summary>Re-resolves the appearance once the transparency level is settled, and
    /// re-places the panel when its size changes.</summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ActualTransparencyLevelProperty)
        {
            ApplyAppearance(ActualTransparencyLevel);
        }
        else if (change.Property == ClientSizeProperty)
        {
            Reposition();
        }
    }

    /// <summary>Applies the appearance for the level the window actually got, places the
    /// panel, and starts a refresh.</summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        ApplyAppearance(ActualTransparencyLevel);
        Place();

        // Paint at once from the last snapshot, then load the rest.
        _view.Update(_monitor.Current, null, null);
        _ = RefreshAsync();
    }

    /// <summary>Resolves the panel's appearance for the given transparency level and hands
    /// it to the view.</summary>
    internal void ApplyAppearance(WindowTransparencyLevel level)
    {
        // ApplyAppearance can be reached from OnPropertyChanged during base construction, before
        // the view field is assigned, so a null view is skipped rather than dereferenced.
        if (_view is null)
        {
            return;
        }

        _view.ApplyAppearance(
            PanelAppearance.Resolve(level, _palette, PanelAppearance.SystemRoundsCorners()));
    }

    /// <summary>Takes the cursor point and the work area of its screen, caps the panel's
    /// height to that work area, and positions the panel.</summary>
    private void Place()
    {
        var point = _cursor.GetCursor();

        // The screen the cursor is on, which on a multi-monitor setup is not necessarily
        // the primary. Fall back to the primary.
        var screen = point is { } p ? Screens.ScreenFromPoint(p) : null;
        screen ??= Screens.Primary;
        // With no screen at all, _placed stays false and later size changes do not move the
        // window.
        if (screen is null)
        {
            return;
        }

        _anchor = point;
        _workArea = screen.WorkingArea;
        _placed = true;

        // Capped against the screen's work area (in DIPs) as well as the fixed maximum.
        var workH = _workArea.Height / RenderScaling;
        // The work area is in physical pixels; dividing by RenderScaling gives DIPs. For a 1080px
        // work area at scale 1.5 this is 720 - 10.7 = 709.3, clamped to 200..720. The 200 floor
        // wins over a tiny work area.
        MaxHeight = Math.Clamp(workH - (16 / RenderScaling), 200, MaxPanelHeight);

        Reposition();
    }

    /// <summary>Sized from the content, not from a guess: the height is only known once
    /// layout has run, and an unmeasured one reads as zero and places the panel as though
    /// it were empty.</summary>
    private void Reposition()
    {
        // Size changes fire before Opened has taken the anchor and work area; placing against an
        // empty work area would put the panel at the origin.
        if (!_placed)
        {
            return;
        }

        // Before layout the client height reads 0, so 440 stands in until the real height arrives
        // and ClientSize changing re-places the panel.
        var height = ClientSize.Height > 0 ? ClientSize.Height : 440;
        var desired = PixelSize.FromSize(new Size(PanelWidth, height), RenderScaling);

        // With no cursor point the panel goes to a fixed spot in the work area, chosen per
        // platform.
        Position = _anchor is { } anchor
            ? PanelPlacement.Compute(anchor, desired, _workArea)
            : PanelPlacement.Fallback(desired, _workArea, OperatingSystem.IsMacOS());
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _monitor.Polled -= OnPolled;
        // Cancelling the shared token ends any in-flight request and stops the refresh loop from
        // going round again.
        _lifetime.Cancel();
    }

    private void OnPolled(ProbeSnapshot snapshot) =>
        Dispatcher.UIThread.Post(() =>
        {
            // A post queued just before closing can run after OnClosed; this check keeps it from
            // starting a load on a closed window.
            if (!_lifetime.IsCancellationRequested)
            {
                _ = RefreshAsync();
            }
        });

    /// <summary>Runs the load, then re-runs if asked. A scan and a poll can both report a
    /// change while a refresh is in flight; swallowing the second would leave the panel
    /// showing data already known to be out of date. The guard is a flag rather than a
    /// semaphore so a caller still waiting on the first pass is not made to wait again
    /// here.</summary>
    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            // The running pass sees this flag when it finishes and loops once more, so several
            // requests during one pass collapse into a single extra pass.
            _refreshAgain = true;
            return;
        }

        _refreshing = true;
        try
        {
            do
            {
                _refreshAgain = false;
                await RefreshOnceAsync();
            }
            while (_refreshAgain && !_lifetime.IsCancellationRequested);
        }
        finally
        {
            // Reset in finally so a faulting load does not leave every later refresh stuck setting
            // _refreshAgain.
            _refreshing = false;
        }
    }

    /// <summary>Loads the panel's data, unless the probe is pending or down, and repaints
    /// the view.</summary>
    private async Task RefreshOnceAsync()
    {
        try
        {
            // While the probe is pending or down there is nothing to ask it, so the data is
            // cleared instead of waiting on requests that cannot be answered. A load that
            // returns nothing keeps the previous data.
            var snapshot = _monitor.Current;
            _data = snapshot.Pending || snapshot.IsDown
                ? null
                : await _api.GetPanelDataAsync(_lifetime.Token) ?? _data;
            // A load can finish just after close; the view is then left alone.
            if (!_lifetime.IsCancellationRequested)
            {
                // Current is read again so the state shown matches the moment of painting, not
                // when the load began.
                _view.Update(_monitor.Current, _data, _notice);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnOpenDashboard()
    {
        _openDashboard();
        // Closes after the dashboard is launched; closing would also follow from losing focus.
        Close();
    }

    private async Task ScanAsync()
    {
        try
        {
            var accepted = await _api.RequestScanAsync(_lifetime.Token);
            // The notice persists across later refreshes until another action replaces it.
            _notice = _texts[accepted ? "Scan_Requested" : "Scan_Failed"];

            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Asks the monitor to start the probe now, shows the outcome as a notice,
    /// and refreshes.</summary>
    private async Task StartProbeAsync()
    {
        try
        {
            var result = await _monitor.StartProbeNowAsync(_lifetime.Token);

            _notice = _texts[result switch
            {
                LaunchResult.Started => "Launch_Requested",
                LaunchResult.NotSupported => "Launch_NotSupported",
                _ => "Launch_Failed",
            }];

            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
