using Microsoft.Extensions.Time.Testing;
using TokensUsage.Companion.Launching;
using TokensUsage.Companion.Monitoring;
using TokensUsage.Contracts;

namespace TokensUsage.Companion.Tests;

public class MonitorTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_probe_that_answers_is_ok_and_its_panel_data_and_scan_are_read()
    {
        var probe = new ProbeHandler();
        using var http = ProbeHandler.Client(probe);
        var launcher = new FakeLauncher();
        var monitor = new ProbeMonitor(http, launcher, () => true);
        ProbeSnapshot? polled = null;
        monitor.Polled += s => polled = s;

        await monitor.PollAsync(None);

        Assert.Equal(new { State = ProbeState.Ok, Pending = false, IsDown = false }, new { polled!.State, polled.Pending, polled.IsDown });
        Assert.Equal(0, launcher.Calls);

        var api = new ProbeApiClient(http);
        var data = await api.GetPanelDataAsync(None);
        Assert.Equal(3.5m, data!.Summary.TodayTotals.CostUsd);
        Assert.Equal(7, data.Last7Days.Count);
        Assert.Equal(BudgetLevel.Warning, data.MonthlyBudget!.Level);
        Assert.Equal(("Claude Code", 1.25m), (data.Sources.Single().Label, data.Sources.Single().Totals.CostUsd));
        Assert.True(await api.RequestScanAsync(None));
        Assert.Contains("POST /api/collection/scan", probe.Requests);
    }

    [Fact]
    public async Task A_refused_connection_is_down_after_two_rounds_and_the_probe_is_started()
    {
        using var http = ProbeHandler.Client(new RefusingHandler());
        var launcher = new FakeLauncher();
        var monitor = new ProbeMonitor(http, launcher, () => true);

        await monitor.PollAsync(None);
        Assert.True(monitor.Current.Pending);
        Assert.Equal(0, launcher.Calls);

        await monitor.PollAsync(None);
        Assert.True(monitor.Current.IsDown);
        Assert.Equal(1, launcher.Calls);
        Assert.Equal(1, monitor.Current.LaunchAttempts);

        // "Start monitoring" launches again at once, past the back-off.
        Assert.Equal(LaunchResult.Started, await monitor.StartProbeNowAsync(None));
        Assert.Equal(2, launcher.Calls);
    }

    [Fact]
    public async Task Auto_start_backs_off_gives_up_after_three_attempts_and_respects_the_setting()
    {
        var time = new FakeTimeProvider();
        using var http = ProbeHandler.Client(new RefusingHandler());
        var launcher = new FakeLauncher(LaunchResult.Failed);
        var autoStart = true;
        var monitor = new ProbeMonitor(http, launcher, () => autoStart, time);

        await monitor.PollAsync(None);
        await monitor.PollAsync(None);
        await monitor.PollAsync(None); // inside the 30 s back-off
        Assert.Equal(1, launcher.Calls);

        foreach (var wait in new[] { TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2) })
        {
            time.Advance(wait);
            await monitor.PollAsync(None);
        }

        Assert.Equal(3, launcher.Calls);
        time.Advance(TimeSpan.FromMinutes(10));
        await monitor.PollAsync(None);
        Assert.Equal(3, launcher.Calls);
        Assert.True(monitor.Current.LaunchGaveUp);

        var off = new FakeLauncher();
        autoStart = false;
        var idle = new ProbeMonitor(http, off, () => autoStart, time);
        await idle.PollAsync(None);
        await idle.PollAsync(None);
        Assert.True(idle.Current.IsDown);
        Assert.Equal(0, off.Calls);
    }

    [Fact]
    public async Task A_reason_makes_the_answering_probe_need_attention()
    {
        var probe = new ProbeHandler { Status = ProbeHandler.Collection(backupError: "disk-full") };
        using var http = ProbeHandler.Client(probe);
        var monitor = new ProbeMonitor(http, new FakeLauncher(), () => true);

        await monitor.PollAsync(None);

        Assert.Equal(ProbeState.Attention, monitor.Current.State);
        Assert.Equal([AttentionReason.BackupError], monitor.Current.Reasons);
    }

    public static TheoryData<CollectionStatusResponse, AttentionReason[]> ReasonCases => new()
    {
        { ProbeHandler.Collection(), [] },
        { ProbeHandler.Collection(CollectionState.Error), [AttentionReason.SourceError] },
        { ProbeHandler.Collection(CollectionState.FolderNotFound), [AttentionReason.SourceError] },
        { ProbeHandler.Collection(CollectionState.Error, enabled: false), [] },
        { ProbeHandler.Collection(historyLost: true), [AttentionReason.HistoryGap] },
        { ProbeHandler.Collection(CollectionState.Error, backupError: "x", historyLost: true), [AttentionReason.SourceError, AttentionReason.BackupError, AttentionReason.HistoryGap] },
    };

    [Theory]
    [MemberData(nameof(ReasonCases))]
    public void Attention_reasons_follow_the_collection_status(CollectionStatusResponse status, AttentionReason[] expected) =>
        Assert.Equal(expected, ProbeMonitor.EvaluateReasons(status));
}
