/*
 * Runs one background loop per data source. Each pass scans the source's history folders, hands
 * every file to the processor together with its stored checkpoint, then runs the account observer
 * if there is one, and finally waits for the interval or a wake. Watcher events and explicit scan
 * requests both call Wake, which cuts that wait short, and a flag set by file events adds the
 * debounce pause before the next pass. Status lives in one CollectionStatusStore that the
 * processor also writes to and the endpoints read from. Start, StopAsync and Dispose serialize on
 * _gate, while _watchers and _verify each have their own lock because watcher callbacks and
 * request threads touch them outside the loop.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TokensUsage.Contracts;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Collects one data source: watches its history folders (file events coalesced by the
/// debounce), rescans them on the interval, reads every history file through
/// <see cref="HistoryFileProcessor"/> from its checkpoint, and keeps the source's status. A
/// storage failure is logged and retried on the next cycle; the worker never stops on it.
/// </summary>
internal sealed class SourceCollector : IDisposable
{
    private readonly string _rootPath;
    private readonly IUsageSourceAdapter _adapter;
    private readonly UsageRepository _repository;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _scanInterval;
    private readonly TimeSpan _debounce;
    private readonly ILogger _logger;
    private readonly HistoryFileProcessor _processor;
    private readonly AccountObserver? _observer;
    /// <summary>
    /// The signal the loop waits on between passes; watcher events, Wake and RequestScan notify it
    /// so the next pass starts early.
    /// </summary>
    private readonly DataSourceChangeSignal _wake = new();
    /// <summary>
    /// Guards _stop and _loop, so that Start, StopAsync, Dispose and IsRunning see a consistent
    /// pair.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds one watcher per history directory path. Watch skips directories already present, so
    /// repeated scans do not stack watchers.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.Ordinal);
    /// <summary>Files asked for by name: read even when their length and time match the checkpoint.</summary>
    private readonly HashSet<string> _verify = new(StringComparer.Ordinal);
    private CancellationTokenSource? _stop;
    private Task? _loop;
    /// <summary>
    /// Set to 1 by file events since the last wait and swapped back to 0 atomically, because
    /// watcher events fire on other threads.
    /// </summary>
    private int _changed;
    /// <summary>
    /// Only the loop reads and writes this. It holds the description of the last failure that was
    /// logged and is reset after a successful pass, so a later recurrence is logged again.
    /// </summary>
    private string? _lastFailure;

    public SourceCollector(
        long dataSourceId,
        string rootPath,
        IUsageSourceAdapter adapter,
        UsageRepository repository,
        PricingCalculator calculator,
        TimeProvider clock,
        TimeSpan scanInterval,
        TimeSpan debounce,
        ILogger logger,
        IgnoredErrorStore? ignoredErrors = null,
        AccountRepository? accounts = null,
        IClaudeEnvironment? environment = null)
    {
        DataSourceId = dataSourceId;
        _rootPath = rootPath;
        _adapter = adapter;
        _repository = repository;
        _clock = clock;
        _scanInterval = scanInterval;
        _debounce = debounce;
        _logger = logger;
        // Created here and handed to the processor, so file errors and scan counters land in the
        // same store.
        Status = new CollectionStatusStore(dataSourceId, rootPath, ignoredErrors);
        _processor = new HistoryFileProcessor(dataSourceId, adapter, repository, calculator, clock, Status, logger);
        // The account observer exists only when both accounts and environment are given; otherwise
        // the loop skips observation.
        _observer = accounts is null || environment is null
            ? null
            : new AccountObserver(dataSourceId, rootPath, adapter, accounts, environment, logger);
    }

    public long DataSourceId { get; }

    public CollectionStatusStore Status { get; }

    public bool IsRunning
    {
        // A loop that has returned after cancellation counts as stopped, so Start may launch a new
        // one.
        get { lock (_gate) { return _loop is { IsCompleted: false }; } }
    }

    /// <summary>Starts the worker unless it is already running; it stops with <paramref name="hostToken"/>.</summary>
    public void Start(CancellationToken hostToken)
    {
        lock (_gate)
        {
            // A second Start while the loop runs does nothing, so the first call's host token
            // keeps governing it.
            if (_loop is { IsCompleted: false }) { return; }
            _stop?.Dispose();
            // Linked to the host token, so cancelling either the host or this source ends the
            // loop.
            _stop = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
            var token = _stop.Token;
            Status.Update(s => s with { State = CollectionState.Starting });
            // CancellationToken.None makes the task always start; RunAsync watches the token
            // itself and returns cleanly on cancellation.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
    }

    /// <summary>Stops the worker and its watchers, keeping the status for a later start.</summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_gate)
        {
            _stop?.Cancel();
            loop = _loop;
        }
        // Awaited outside the lock because C# does not allow an await inside a lock block.
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // Runs after the loop has ended, so a last pass cannot recreate watchers once they are
        // disposed.
        DisposeWatchers();
    }

    /// <summary>Runs a scan now instead of at the end of the interval.</summary>
    public void Wake() => _wake.Notify();

    /// <summary>
    /// Asks for a scan now; a file named by <paramref name="relativePath"/> is read again even if
    /// unchanged, so its error is checked afresh.
    /// </summary>
    public ScanRequestResult RequestScan(string? relativePath)
    {
        if (!IsRunning || !Directory.Exists(_rootPath)) { return ScanRequestResult.NotFound; }
        if (RootPathGuard.IsLinkOrUnreadable(_rootPath)) { return ScanRequestResult.InvalidPath; }
        if (relativePath is not null)
        {
            // Recorded before Wake so the next pass sees it; that pass takes and clears the whole
            // set.
            lock (_verify) { _verify.Add(relativePath); }
        }
        Wake();
        return ScanRequestResult.Accepted;
    }

    /// <summary>A log-safe description of a failure: its type and, for SQLite, the error code; never the message.</summary>
    public static string Describe(Exception failure) => failure switch
    {
        SqliteException sqlite => $"{nameof(SqliteException)} {sqlite.SqliteErrorCode}/{sqlite.SqliteExtendedErrorCode}",
        IOException io => $"{io.GetType().Name} 0x{io.HResult:X8}",
        _ => failure.GetType().Name,
    };

    /// <summary>
    /// Unlike StopAsync, this cancels without waiting for the loop to finish.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _stop?.Cancel();
            _stop?.Dispose();
            _stop = null;
        }
        DisposeWatchers();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ScanAsync(ct).ConfigureAwait(false);
                if (_observer is not null) { await _observer.ObserveAsync(ct).ConfigureAwait(false); }
                _lastFailure = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception failure)
            {
                // A CollectionDatabaseException is described by its inner exception so the log
                // shows the SQLite codes; every other failure is recorded as IoError.
                var database = failure is CollectionDatabaseException;
                var description = Describe(database && failure.InnerException is { } inner ? inner : failure);
                // Logged when the failure changes, not on every retry of the same one.
                if (description != _lastFailure)
                {
                    _logger.LogError("Source {DataSourceId}: collection failed ({Failure}); retrying", DataSourceId, description);
                    _lastFailure = description;
                }
                // The Error state stays until a later successful pass sets Idle and clears the
                // code.
                Status.Update(s => s with
                {
                    State = CollectionState.Error,
                    LastErrorCode = database ? CollectionErrorCodes.DatabaseError : CollectionErrorCodes.IoError,
                });
            }

            try
            {
                // Waits up to the scan interval unless a wake arrives. For example, with a 2 s
                // debounce, a file write wakes the loop, the loop pauses 2 s, and the writes in
                // that window are read by the same pass.
                await _wake.WaitAsync(_scanInterval, ct).ConfigureAwait(false);
                // A burst of file events settles before the scan it asks for.
                if (Interlocked.Exchange(ref _changed, 0) == 1 && _debounce > TimeSpan.Zero)
                {
                    await Task.Delay(_debounce, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        }
    }

    private async Task ScanAsync(CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        // Read before the folder check so the status carries the cleanup period even when the
        // folder is missing.
        var cleanup = _adapter.ReadCleanupPeriodDays(_rootPath);
        if (!Directory.Exists(_rootPath) || !_adapter.HasHistoryDirectory(_rootPath))
        {
            // A root that exists but is a link or unreadable is reported as Error; a missing root
            // or history folder is reported as FolderNotFound.
            var unreadable = Directory.Exists(_rootPath) && RootPathGuard.IsLinkOrUnreadable(_rootPath);
            // Dropped so that a recreated folder gets new watchers on a later pass.
            DisposeWatchers();
            Status.Update(s => s with
            {
                State = unreadable ? CollectionState.Error : CollectionState.FolderNotFound,
                LastErrorCode = unreadable ? CollectionErrorCodes.RootIsLinkOrUnreadable : null,
                CleanupPeriodDays = cleanup,
            });
            return;
        }

        // Watchers are set up before listing, so a change made while listing still wakes the loop
        // again.
        Watch();
        var files = ListFiles();
        // Keyed by relative path with ordinal comparison, the same keys ListFiles produces.
        var checkpoints = (await DatabaseGuard.RunAsync(() => _repository.GetCheckpointsAsync(DataSourceId, _adapter.EventSource, ct)).ConfigureAwait(false))
            .ToDictionary(c => c.Path, StringComparer.Ordinal);
        string[] verify;
        lock (_verify)
        {
            // Snapshot and clear under the lock; paths added after this point wait for the next
            // pass.
            verify = [.. _verify];
            _verify.Clear();
        }

        // Stays true until the first completed pass stamps InitialImportCompletedAt.
        var importing = Status.Current.InitialImportCompletedAt is null;
        Status.Update(s => s with
        {
            State = importing ? CollectionState.Importing : s.State,
            FilesTotal = files.Count,
            CleanupPeriodDays = cleanup,
        });

        int processed = 0, newFiles = 0, newRequests = 0;
        // The ignored lines of every file: what a read counted, else what its checkpoint holds.
        long duplicates = 0, linesIgnored = 0;
        foreach (var (fullPath, relativePath) in files)
        {
            ct.ThrowIfCancellationRequested();
            checkpoints.TryGetValue(relativePath, out var checkpoint);
            // The callback switches to Scanning only outside the initial import, so the Importing
            // state and its progress are not overwritten.
            var result = await _processor.ProcessAsync(
                fullPath, relativePath, checkpoint, forceFromStart: false, verify: verify.Contains(relativePath),
                () => { if (!importing) { Status.Update(s => s with { State = CollectionState.Scanning }); } },
                ct).ConfigureAwait(false);
            // Only Read and Skipped count as processed; any other result kind is left out of
            // FilesProcessed.
            if (result.Kind is FileScanKind.Read or FileScanKind.Skipped) { processed++; }
            if (result.Kind == FileScanKind.Read)
            {
                linesIgnored += result.LinesIgnored;
                if (result.IsNewFile) { newFiles++; }
                newRequests += result.Upsert.Inserted;
                duplicates += result.Upsert.DuplicatesInOtherSources;
            }
            else
            {
                // A file that was not read this pass contributes its checkpoint's count, so
                // LinesIgnored totals all present files rather than only those read now.
                linesIgnored += checkpoint?.LinesIgnored ?? 0;
            }
            if (importing) { Status.Update(s => s with { FilesProcessed = processed }); }
        }

        var present = files.Select(f => f.RelativePath).ToHashSet(StringComparer.Ordinal);
        // Drops recorded errors for files that no longer exist.
        Status.RetainErrors(present);
        var now = _clock.GetUtcNow();
        // DuplicatesSkipped accumulates across passes, while LinesIgnored and the other counters
        // are replaced with this pass's values.
        Status.Update(s => s with
        {
            State = CollectionState.Idle,
            LastScanAt = now,
            LastScanDurationMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            LastScanNewFiles = newFiles,
            LastScanNewRequests = newRequests,
            InitialImportCompletedAt = s.InitialImportCompletedAt ?? now,
            FilesProcessed = processed,
            LastErrorCode = null,
            DuplicatesSkipped = s.DuplicatesSkipped + duplicates,
            LinesIgnored = linesIgnored,
        });
    }

    /// <summary>Every history file under the source's history folders, keyed by its root-relative path with '/'.</summary>
    private List<(string FullPath, string RelativePath)> ListFiles()
    {
        // Reparse points are skipped so links under a history folder are not followed; Simple
        // matching avoids the Windows-compatible wildcard rules.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            MatchType = MatchType.Simple,
        };
        // Ordinal-sorted and keyed by relative path, so a file matched by two patterns or two
        // overlapping folders appears once, in a stable order.
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var directory in _adapter.GetHistoryDirectories(_rootPath))
        {
            if (!Directory.Exists(directory) || RootPathGuard.IsLinkOrUnreadable(directory)) { continue; }
            foreach (var pattern in _adapter.HistoryFilePatterns)
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(directory, pattern, options))
                    {
                        // Example: with root /r, the file /r/sessions/a/b.jsonl becomes the key
                        // "sessions/a/b.jsonl"; on Windows its backslashes turn into '/'.
                        files[Path.GetRelativePath(_rootPath, file).Replace(Path.DirectorySeparatorChar, '/')] = file;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A folder removed while listing is seen again on the next cycle.
                }
            }
        }
        return [.. files.Select(f => (f.Value, f.Key))];
    }

    private void Watch()
    {
        foreach (var directory in _adapter.GetHistoryDirectories(_rootPath))
        {
            lock (_watchers)
            {
                if (_watchers.ContainsKey(directory) || !Directory.Exists(directory)) { continue; }
                try
                {
                    var watcher = new FileSystemWatcher(directory)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    };
                    // One filter per history pattern, so events for other files in the folder are
                    // ignored.
                    foreach (var pattern in _adapter.HistoryFilePatterns) { watcher.Filters.Add(pattern); }
                    watcher.Changed += OnChanged;
                    watcher.Created += OnChanged;
                    watcher.Deleted += OnChanged;
                    watcher.Renamed += OnChanged;
                    // A lost watcher (overflow, folder removed) is replaced on the next cycle.
                    watcher.Error += (_, _) => { DisposeWatcher(directory); Wake(); };
                    watcher.EnableRaisingEvents = true;
                    _watchers[directory] = watcher;
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
                {
                    // Without a watcher the periodic rescan still collects the folder.
                    _logger.LogDebug("Source {DataSourceId}: no watcher ({ErrorType}); rescanning on the interval", DataSourceId, ex.GetType().Name);
                }
            }
        }
    }

    /// <summary>
    /// Every event kind sets the flag, so the woken pass waits out the debounce first.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        Interlocked.Exchange(ref _changed, 1);
        Wake();
    }

    private void DisposeWatcher(string directory)
    {
        lock (_watchers)
        {
            if (_watchers.Remove(directory, out var watcher)) { watcher.Dispose(); }
        }
    }

    private void DisposeWatchers()
    {
        lock (_watchers)
        {
            foreach (var watcher in _watchers.Values) { watcher.Dispose(); }
            _watchers.Clear();
        }
    }
}
