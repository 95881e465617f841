/*
 * CollectionJobTests reads the export of the probe shared by the "probe" collection. It checks the
 * tools, the archived Codex session and pricing, and that a line appended to a watched log is
 * collected. ProtectionJobTests starts its own probe three times over one data directory and reads
 * api/collection/status each time. Those reads check the backup record and the downtime notice
 * against the 3-day cleanup period set in the home.
 */
using System.Text.Json;
using TokensUsage.Probe.Tests.Infrastructure;

namespace TokensUsage.Probe.Tests;

/// <summary>Job 2 (collect) over the shared Probe of the "probe" collection.</summary>
[Collection("probe")]
public sealed class CollectionJobTests(ProbeFixture fixture)
{
    [Fact]
    public async Task Claude_Codex_and_Pi_logs_are_collected_priced_and_followed()
    {
        // The fixture has already waited for its five requests, so rows start from that count.
        List<JsonElement> rows = await fixture.ExportAsync();

        // Distinct then Order gives the sorted tool names, compared as a sequence.
        Assert.Equal(["ClaudeCode", "Codex", "Pi"], rows.Select(row => row.GetProperty("tool").GetString()).Distinct().Order());
        Assert.Contains(rows, row => row.GetProperty("sessionId").GetString() == ProbeFixture.CodexArchivedSession);
        Assert.All(rows, row => Assert.Equal("priced", row.GetProperty("costStatus").GetString()));
        Assert.All(rows, row => Assert.True(row.GetProperty("costUsd").GetDecimal() > 0));

        // This appends to the fixture's own session file, so later tests in the collection see one
        // more row.
        TestLogs.WriteClaude(fixture.Probe.Home, "-work-demo", ProbeFixture.ClaudeSession,
            TestLogs.ClaudeLine(ProbeFixture.ClaudeSession, "req_appended", 10, 5));
        // Polling for exactly one more row shows the appended line was collected once.
        await ProbeProcess.Until(async () => (await fixture.ExportAsync()).Count == rows.Count + 1, "the appended line to be collected");
    }
}

/// <summary>Job 4: backups and the downtime notice, shown in the collection status.</summary>
public sealed class ProtectionJobTests
{
    [Fact]
    public async Task Status_shows_the_backup_and_after_a_restart_the_downtime()
    {
        string data = ProbeProcess.NewDirectory("data"), home = ProbeProcess.NewDirectory("home");
        TestLogs.WriteClaude(home, "-work-demo", "s1", TestLogs.ClaudeLine("s1", "r1"));
        // Claude Code here deletes logs older than 3 days.
        TestLogs.Append(Path.Combine(home, ".claude", "settings.json"), """{ "cleanupPeriodDays": 3 }""");

        // Nothing has run on this data directory before, so no downtime is expected.
        await using (ProbeProcess first = await ProbeProcess.StartAsync(data, home))
        {
            JsonElement status = await StatusWithBackupAsync(first);
            // The backup polled for by StatusWithBackupAsync is the only one kept so far.
            Assert.Equal(1, status.GetProperty("backup").GetProperty("kept").GetInt32());
            Assert.True(File.Exists(status.GetProperty("backup").GetProperty("lastBackupFile").GetString()));
            Assert.Equal(JsonValueKind.Null, status.GetProperty("lastDowntime").ValueKind);
        }

        // The first process was killed on dispose, so this start records the gap since then, far
        // shorter than 3 days.
        await using (ProbeProcess second = await ProbeProcess.StartAsync(data, home))
        {
            JsonElement downtime = (await StatusWithBackupAsync(second)).GetProperty("lastDowntime");
            Assert.False(downtime.GetProperty("historyMayBeLost").GetBoolean());
            Assert.True(downtime.GetProperty("stoppedAt").GetDateTimeOffset() < downtime.GetProperty("resumedAt").GetDateTimeOffset());
        }

        // Down for 5 days: longer than the 3-day cleanup period.
        File.WriteAllText(Path.Combine(data, "probe-heartbeat.txt"), DateTimeOffset.UtcNow.AddDays(-5).ToString("O"));
        // The heartbeat file is rewritten to 5 days ago in round-trip ("O") form before this
        // start.
        await using (ProbeProcess third = await ProbeProcess.StartAsync(data, home))
        {
            JsonElement downtime = (await StatusWithBackupAsync(third)).GetProperty("lastDowntime");
            Assert.True(downtime.GetProperty("historyMayBeLost").GetBoolean());
        }
    }

    /// <summary>
    /// Polls until lastBackupAt is set and returns the last status read.
    /// </summary>
    private static async Task<JsonElement> StatusWithBackupAsync(ProbeProcess probe)
    {
        JsonElement status = default;
        await ProbeProcess.Until(async () =>
        {
            using JsonDocument document = JsonDocument.Parse(await probe.Client.GetStringAsync("api/collection/status"));
            // The root is cloned because each polled document is disposed when the lambda returns.
            status = document.RootElement.Clone();
            return status.GetProperty("backup").GetProperty("lastBackupAt").ValueKind != JsonValueKind.Null;
        }, "a backup in the collection status");
        return status;
    }
}
