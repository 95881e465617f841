using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TokensUsage.Companion.Configuration;
using TokensUsage.Companion.Monitoring;
using TokensUsage.Companion.Ui;
using TokensUsage.Contracts;

[assembly: AvaloniaTestApplication(typeof(TokensUsage.Companion.Tests.HeadlessApp))]

namespace TokensUsage.Companion.Tests;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CompanionApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class PanelTests
{
    private static readonly Texts English = new(CultureInfo.GetCultureInfo("en"));

    private static string? TextOf(Control root, string name) =>
        root.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Name == name)?.Text;

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    [AvaloniaFact]
    public async Task The_panel_from_the_tray_shows_today_the_month_the_budget_the_chart_and_the_sources()
    {
        using var http = ProbeHandler.Client(new ProbeHandler());
        var monitor = new ProbeMonitor(http, new FakeLauncher(), () => true);
        await monitor.PollAsync(CancellationToken.None);
        var opened = new List<Uri>();
        var window = new PanelWindow(English, Palette.For(false), monitor, new ProbeApiClient(http),
            () => opened.Add(CompanionConfig.DefaultProbeUrl), new SystemCursorLocator());

        window.Show();
        await Until(() => TextOf(window.View, "TodayText") is not null);

        Assert.Equal("OK", TextOf(window.View, "StatusText"));
        Assert.Equal("$3.50", TextOf(window.View, "TodayText"));
        Assert.Equal("$42.00", TextOf(window.View, "MonthText"));
        Assert.Equal("Near the limit", TextOf(window.View, "BudgetLevelText"));
        Assert.Equal("$85.00 of $100.00 (85%)", TextOf(window.View, "BudgetText"));
        Assert.NotNull(window.View.GetLogicalDescendants().OfType<Grid>().Single(g => g.Name == "Chart"));
        Assert.Contains(window.View.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Claude Code");

        window.View.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "OpenPanelButton")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal([CompanionConfig.DefaultProbeUrl], opened);
    }

    [AvaloniaFact]
    public void A_confirmed_down_probe_shows_the_down_block_and_start_monitoring()
    {
        var view = new PanelView(English, Palette.For(true));
        Assert.Equal("Checking…", TextOf(view, "StatusText"));
        Assert.False(view.StartProbeVisible);

        view.Update(new ProbeSnapshot(ProbeState.Down, false, null, [], 2, false), null, null);

        Assert.Equal("Down", TextOf(view, "StatusText"));
        Assert.Equal("Starting the probe (attempt 2 of 3)…", TextOf(view, "AttemptText"));
        Assert.True(view.StartProbeVisible);
    }

    [AvaloniaFact]
    public async Task The_tray_shows_the_state_and_todays_cost_in_its_tooltip()
    {
        using var http = ProbeHandler.Client(new ProbeHandler());
        using var tray = new TrayController(English, new ProbeApiClient(http), () => CompanionSettings.Default, _ => { }, () => { }, () => { });
        Assert.Equal("TokensUsage", tray.Icon.ToolTipText);

        tray.Update(new ProbeSnapshot(ProbeState.Ok, false, null, [], 0, false));
        await Until(() => tray.Icon.ToolTipText!.Contains('$'));

        Assert.Equal("TokensUsage: OK · today $3.50", tray.Icon.ToolTipText);
    }

    [AvaloniaFact]
    public void The_tray_menu_toggles_are_saved()
    {
        using var http = ProbeHandler.Client(new ProbeHandler());
        var settings = CompanionSettings.Default;
        using var tray = new TrayController(English, new ProbeApiClient(http), () => settings, s => settings = s, () => { }, () => { });
        var items = tray.Icon.Menu!.Items.OfType<NativeMenuItem>().ToList();

        foreach (var header in new[] { "Start with system", "Start the probe automatically" })
        {
            ((INativeMenuItemExporterEventsImplBridge)items.Single(i => i.Header == header)).RaiseClicked();
        }

        Assert.Equal(CompanionSettings.Default with { StartWithSystem = false, AutoStartProbe = false }, settings);
    }

    public static IEnumerable<TheoryDataRow<string, string>> EnumKeys() =>
        from culture in new[] { "en", "pt-BR" }
        from key in Enum.GetNames<ProbeState>().Select(n => "State_" + n)
            .Concat(Enum.GetNames<AttentionReason>().Select(n => "Reason_" + n))
            .Concat(Enum.GetNames<BudgetLevel>().Select(n => "Level_" + n))
            .Append("State_Checking")
        select new TheoryDataRow<string, string>(culture, key);

    [Theory]
    [MemberData(nameof(EnumKeys))]
    public void Every_state_reason_and_budget_level_has_a_text(string culture, string key) =>
        Assert.NotEqual(key, new Texts(CultureInfo.GetCultureInfo(culture))[key]);
}
