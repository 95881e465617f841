/*
 * Tests collection pieces directly, without the Probe process. HistoryFileProcessor scans one file
 * against its stored checkpoint, and archive limits apply to zstd Codex logs.
 * CollectionStatusStore works with an IgnoredErrorStore persisted beside the database, and
 * RootPathGuard checks root paths. A running SourceCollector is also exercised. Each test makes
 * its own temporary directories and, where needed, a freshly migrated SQLite database with one
 * registered source, so tests share no state.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TokensUsage.Contracts;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Storage;
using TokensUsage.Probe.Tests.Infrastructure;

namespace TokensUsage.Probe.Tests;

/// <summary>The rules collection rests on: checkpoints, archives, ignored errors, root paths, the per-source worker.</summary>
public sealed class CollectionTests
{
    private static readonly PricingCalculator Calculator = PricingCalculator.CreateWithReference();

    /// <summary>
    /// Applies migrations before any repository use, then registers the source whose id keys events
    /// and checkpoints.
    /// </summary>
    private static async Task<(UsageRepository Usage, long SourceId)> NewDatabaseAsync(string tool, string root)
    {
        var database = new SqliteDatabase(Path.Combine(ProbeProcess.NewDirectory("db"), "usage.db"));
        await new DatabaseMigrator(database).MigrateAsync();
        var added = await new DataSourceRepository(database, TimeProvider.System).AddIfMissingAsync(tool, root, "test", "Manual");
        return (new UsageRepository(database, TimeProvider.System), added.Source.Id);
    }

    [Fact]
    public async Task A_plain_log_resumes_from_its_checkpoint_and_reads_only_the_appended_lines()
    {
        string home = ProbeProcess.NewDirectory("home"), root = Path.Combine(home, ".claude");
        string file = TestLogs.WriteClaude(home, "demo", "s1", TestLogs.ClaudeLine("s1", "r1"), TestLogs.ClaudeLine("s1", "r2"));
        var (usage, id) = await NewDatabaseAsync("ClaudeCode", root);
        var adapter = new ClaudeCodeAdapter();
        var processor = new HistoryFileProcessor(id, adapter, usage, Calculator, TimeProvider.System, new CollectionStatusStore(id, root), NullLogger.Instance);
        const string relative = "projects/demo/s1.jsonl";
        // Each scan reads the checkpoint saved by the previous one, so successive calls behave
        // like repeated collection passes, without forcing a restart or verifying.
        async Task<FileScanResult> ScanAsync() => await processor.ProcessAsync(file, relative,
            await usage.GetCheckpointAsync(id, adapter.EventSource, relative), forceFromStart: false, verify: false, () => { }, default);

        Assert.Equal(2, (await ScanAsync()).Upsert.Inserted);
        // The file is unchanged since the checkpoint, so the second pass is skipped.
        Assert.Equal(FileScanKind.Skipped, (await ScanAsync()).Kind);
        TestLogs.Append(file, TestLogs.ClaudeLine("s1", "r3"));
        var resumed = await ScanAsync();

        // Nothing before the checkpoint is read again: no unchanged rows, one new one.
        Assert.Equal((1, 0), (resumed.Upsert.Inserted, resumed.Upsert.Unchanged));
        var checkpoint = await usage.GetCheckpointAsync(id, adapter.EventSource, relative);
        // The checkpoint now sits at the end of the file and counts all three lines, not only the
        // appended one.
        Assert.Equal((new FileInfo(file).Length, 3L), (checkpoint!.Offset, checkpoint.LinesRead));
        Assert.Equal(3, await usage.CountEventsAsync());
    }

    /// <summary>
    /// 64 bytes of decompressed output is too little for the two-turn session, so that archive is
    /// refused. Plain text saved under a .zst name is not a valid archive.
    /// </summary>
    [Theory]
    [InlineData("zstd", 1L << 20, null, 2)]
    [InlineData("zstd", 64L, "archive-too-large", 0)]
    [InlineData("garbage", 1L << 20, "invalid-archive", 0)]
    public async Task A_codex_archive_is_read_or_refused_with_its_code(string content, long maxDecompressed, string? code, int events)
    {
        string home = ProbeProcess.NewDirectory("home"), root = Path.Combine(home, ".codex");
        string[] lines = TestLogs.CodexSession("cx1", "/work/codex", (1000, 200), (3000, 400));
        string file = content == "zstd"
            ? TestLogs.WriteCodexArchive(home, "2025/rollout.jsonl.zst", lines)
            : TestLogs.WriteCodex(home, "2025/rollout.jsonl.zst", lines);
        var (usage, id) = await NewDatabaseAsync("Codex", root);
        var status = new CollectionStatusStore(id, root);
        var processor = new HistoryFileProcessor(id, new CodexAdapter(), usage, Calculator, TimeProvider.System, status, NullLogger.Instance,
            archiveLimits: new ArchiveLimits(1L << 20, maxDecompressed, 24));

        var result = await processor.ProcessAsync(file, "sessions/2025/rollout.jsonl.zst", null, false, false, () => { }, default);

        // The file counts as read even when refused. The refusal shows only as an error code in
        // the status store, and no events are stored.
        Assert.Equal(FileScanKind.Read, result.Kind);
        Assert.Equal(code, status.GetError("sessions/2025/rollout.jsonl.zst")?.Code);
        Assert.Equal(events, await usage.CountEventsAsync());
    }

    [Fact]
    public void An_ignored_file_error_survives_a_restart_and_ends_when_the_error_changes()
    {
        string storePath = IgnoredErrorStore.PathFor(Path.Combine(ProbeProcess.NewDirectory("data"), "usage.db"));
        var error = new FileError("projects/a/s.jsonl", 3, CollectionErrorCodes.InvalidJson, 1, DateTimeOffset.UtcNow);
        // The store's path is derived from the database path, so a second status store for the
        // same source reloads it.
        var status = new CollectionStatusStore(7, "/root", new IgnoredErrorStore(storePath, NullLogger.Instance));
        status.SetError(error);

        // The third argument must match the error's recorded 3. With 4 nothing is found, the first
        // match ignores the error (Changed), and a repeat changes nothing (Unchanged).
        Assert.Equal(IgnoreOutcome.NotFound, status.Ignore(error.Path, error.Code, 4));
        Assert.Equal(IgnoreOutcome.Changed, status.Ignore(error.Path, error.Code, 3));
        Assert.Equal(IgnoreOutcome.Unchanged, status.Ignore(error.Path, error.Code, 3));
        // An ignored error leaves the error count and moves to the ignored count.
        Assert.Equal((0, 1), (status.Current.FilesWithErrors, status.Current.FilesIgnored));

        var restarted = new CollectionStatusStore(7, "/root", new IgnoredErrorStore(storePath, NullLogger.Instance));
        restarted.SetError(error);
        // After a restart the error is still ignored from the persisted store. Once its code
        // changes, the ignore lapses and it counts as an error again. Unignoring the old code then
        // finds nothing.
        Assert.True(Assert.Single(restarted.Current.Errors).Ignored);
        restarted.SetError(error with { Code = CollectionErrorCodes.InvalidTimestamp });
        Assert.Equal((1, 0), (restarted.Current.FilesWithErrors, restarted.Current.FilesIgnored));
        Assert.Equal(IgnoreOutcome.NotFound, restarted.Unignore(error.Path, error.Code, 3));
    }

    /// <summary>
    /// {temp} is a fresh directory, {root} its filesystem root, and {link} a symbolic link to it. A
    /// colon inside a name counts as not local, and the trailing separator is dropped from the
    /// normalized path.
    /// </summary>
    [Theory]
    [InlineData("", RootPathProblem.Blank)]
    [InlineData("relative/dir", RootPathProblem.NotAbsolute)]
    [InlineData("//server/share", RootPathProblem.NotLocal)]
    [InlineData("{temp}/a:b", RootPathProblem.NotLocal)]
    [InlineData("{root}", RootPathProblem.DriveRoot)]
    [InlineData("{temp}/missing", RootPathProblem.Missing)]
    [InlineData("{link}", RootPathProblem.Link)]
    [InlineData("{temp}/", RootPathProblem.None)]
    public void A_root_path_is_checked_for_each_problem(string path, RootPathProblem problem)
    {
        string temp = ProbeProcess.NewDirectory("root");
        if (path == "{link}")
        {
            path = Path.Combine(ProbeProcess.NewDirectory("links"), "link");
            Directory.CreateSymbolicLink(path, temp);
        }
        path = path.Replace("{temp}", temp).Replace("{root}", Path.GetPathRoot(temp));

        var check = RootPathGuard.Check(path, temp);

        Assert.Equal(problem, check.Problem);
        // A normalized path is returned only when no problem is found.
        Assert.Equal(problem == RootPathProblem.None ? temp : null, check.NormalizedPath);
    }

    [Fact]
    public async Task A_source_collector_imports_its_folder_then_picks_up_an_appended_line_from_the_watcher()
    {
        string home = ProbeProcess.NewDirectory("home"), root = Path.Combine(home, ".claude");
        string file = TestLogs.WriteClaude(home, "demo", "s1", TestLogs.ClaudeLine("s1", "r1"));
        var (usage, id) = await NewDatabaseAsync("ClaudeCode", root);
        // The interval is long, so only the watcher can bring in the appended line.
        using var collector = new SourceCollector(id, root, new ClaudeCodeAdapter(), usage, Calculator, TimeProvider.System,
            TimeSpan.FromMinutes(10), TimeSpan.FromMilliseconds(50), NullLogger.Instance);

        collector.Start(CancellationToken.None);
        // Waiting for the initial import before appending means the later count of new requests
        // covers only the appended line.
        await UntilAsync(async () => collector.Status.Current.InitialImportCompletedAt is not null && await usage.CountEventsAsync() == 1);
        TestLogs.Append(file, TestLogs.ClaudeLine("s1", "r2"));
        await UntilAsync(async () => collector.Status.Current.LastScanNewRequests == 1 && await usage.CountEventsAsync() == 2);

        var status = collector.Status.Current;
        Assert.Equal((CollectionState.Idle, 1, 1, 0), (status.State, status.FilesTotal, status.FilesProcessed, status.FilesWithErrors));
        // A scan request is accepted while the collector runs and answers NotFound once it has
        // stopped.
        Assert.Equal(ScanRequestResult.Accepted, collector.RequestScan(null));
        await collector.StopAsync();
        Assert.Equal(ScanRequestResult.NotFound, collector.RequestScan(null));
    }

    /// <summary>
    /// Re-checks the condition every 50 ms and fails after about 15 seconds.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition)
    {
        for (var waited = 0; !await condition(); waited += 50)
        {
            Assert.True(waited < 15_000, "timed out");
            await Task.Delay(50);
        }
    }
}
