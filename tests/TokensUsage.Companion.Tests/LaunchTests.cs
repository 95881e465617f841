using TokensUsage.Companion.Configuration;
using TokensUsage.Companion.Launching;
using TokensUsage.Companion.Ui;

namespace TokensUsage.Companion.Tests;

public class LaunchTests
{
    [Theory]
    [InlineData(null, LaunchResult.Started)] // still running after the settle time
    [InlineData(12, LaunchResult.Started)] // already running
    [InlineData(10, LaunchResult.Failed)] // port in use
    [InlineData(11, LaunchResult.Failed)]
    [InlineData(0, LaunchResult.Failed)]
    public async Task The_probe_exit_code_tells_the_launch_outcome(int? exitCode, LaunchResult expected)
    {
        ProbeLauncher.SettleTime = TimeSpan.FromMilliseconds(200);
        var starter = new FakeStarter(exitCode);
        var probe = new ProbeLocation("/repo/TokensUsage.Probe", [], "/repo");

        Assert.Equal(expected, await new ProbeLauncher(probe, starter, new ListLog()).StartAsync(CancellationToken.None));
        Assert.Equal("/repo", starter.Started.Single().WorkingDirectory);
    }

    [Fact]
    public async Task No_built_probe_is_not_supported()
    {
        var starter = new FakeStarter();
        Assert.Equal(LaunchResult.NotSupported, await new ProbeLauncher(null, starter, new ListLog()).StartAsync(CancellationToken.None));
        Assert.Empty(starter.Started);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_probe_built_in_the_repository_is_found_from_the_companion_output(bool apphost)
    {
        var repo = Directory.CreateTempSubdirectory().FullName;
        var companion = Directory.CreateDirectory(Path.Combine(repo, "005_TokensUsageCompanion", "src", "bin", "Debug", "net10.0")).FullName;
        var probeDir = Directory.CreateDirectory(Path.Combine(repo, "004_TokensUsageProbe", "src", "bin", "Release", "net10.0")).FullName;
        Assert.Null(ProbeLauncherFactory.Locate(companion, CompanionPlatform.Linux));

        File.WriteAllText(Path.Combine(probeDir, "TokensUsage.Probe.dll"), "");
        if (apphost)
        {
            File.WriteAllText(Path.Combine(probeDir, "TokensUsage.Probe"), "");
        }

        var found = ProbeLauncherFactory.Locate(companion, CompanionPlatform.Linux)!;
        Assert.Equal(probeDir, found.Directory);
        Assert.Equal(apphost ? [] : [Path.Combine(probeDir, "TokensUsage.Probe.dll")], found.Arguments);
        Assert.Equal(apphost, found.FileName == Path.Combine(probeDir, "TokensUsage.Probe"));
    }

    [Fact]
    public void The_dashboard_opens_in_the_default_browser()
    {
        var starter = new FakeStarter();
        Assert.True(new UrlOpener(starter, new ListLog()).Open(new Uri("http://127.0.0.1:47800/")));
        var started = starter.Started.Single();
        Assert.Contains("http://127.0.0.1:47800/", OperatingSystem.IsWindows() ? started.FileName : started.ArgumentList.Single());
    }

    [Theory]
    [InlineData(1_000L + PanelReopenGuard.BlockMilliseconds - 1, true)]
    [InlineData(1_000L, true)]
    [InlineData(1_000L + PanelReopenGuard.BlockMilliseconds, false)]
    public void The_reopen_guard_blocks_only_just_after_a_close(long now, bool blocks)
    {
        var guard = new PanelReopenGuard();
        Assert.False(guard.Blocks(now));
        guard.MarkClosed(1_000);
        Assert.Equal(blocks, guard.Blocks(now));
    }

    [Theory]
    [InlineData(500, 1070, 330, 622)] // bottom taskbar: above the point
    [InlineData(1900, 10, 1452, 18)] // top bar, right edge: below, kept inside
    public void The_panel_opens_by_the_tray_point_inside_the_work_area(int x, int y, int expectedX, int expectedY) =>
        Assert.Equal(
            new Avalonia.PixelPoint(expectedX, expectedY),
            PanelPlacement.Compute(new Avalonia.PixelPoint(x, y), new Avalonia.PixelSize(340, 440), new Avalonia.PixelRect(0, 0, 1800, 1080)));
}
