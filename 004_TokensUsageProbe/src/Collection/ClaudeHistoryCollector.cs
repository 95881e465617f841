using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Keeps one <see cref="SourceCollector"/> per enabled data source, each
/// pointed at its own folder and tool. The host supervises, sources keep their
/// own scan/watch cycles and health, and one source failing never stops another.
/// A source whose tool has no adapter is skipped until that changes.
/// </summary>
public sealed class ClaudeHistoryCollector : BackgroundService
{
    // Small batches, so each reader transaction stays below the busy timeout
    // while a re-pricing of a large history is running.
    private const int RecalculationBatchSize = 1000;

    private readonly DataSourceRepository _sources;
    private readonly UsageSourceAdapters _adapters;
    private readonly DataSourceChangeSignal _changes;
    private readonly UsageRepository _repository;
    private readonly PricingCalculator _calculator;
    private readonly TimeProvider _clock;
    private readonly ILogger<ClaudeHistoryCollector> _logger;
    private readonly TimeSpan _scanInterval;
    private readonly TimeSpan _debounce;
    private readonly IgnoredErrorStore? _ignoredErrors;
    private readonly AccountRepository? _accounts;
    private readonly IClaudeEnvironment? _environment;

    /// <summary>
    /// Set only after the startup re-pricing finishes and cleared when the host stops; while false,
    /// reconcile starts no source.
    /// </summary>
    private bool _running;

    // Only one reconcile at a time, however it is triggered, and suspensions
    // are taken under this same gate: a source removed while a suspension is
    // waiting for its transfer must still be told that its collector is gone.
    private readonly SemaphoreSlim _reconcileGate = new(1, 1);
    private readonly Lock _gate = new();
    private readonly Dictionary<long, SourceCollector> _collectors = [];
    /// <summary>
    /// A count rather than a flag: two overlapping suspensions of one source keep it stopped until
    /// both guards are disposed.
    /// </summary>
    private readonly Dictionary<long, int> _suspended = [];
    /// <summary>
    /// Remembers sources already warned about, so the missing-adapter warning is logged once per
    /// source, not on every reconcile.
    /// </summary>
    private readonly HashSet<long> _unsupported = [];
    /// <summary>
    /// Stays None until ExecuteAsync runs, so collectors started later stop with the host rather
    /// than with the reconcile call that started them.
    /// </summary>
    private CancellationToken _hostToken = CancellationToken.None;

    public ClaudeHistoryCollector(
        DataSourceRepository sources,
        UsageSourceAdapters adapters,
        DataSourceChangeSignal changes,
        UsageRepository repository,
        PricingCalculator calculator,
        TimeProvider clock,
        IOptions<CollectionOptions> options,
        ILogger<ClaudeHistoryCollector> logger,
        IgnoredErrorStore? ignoredErrors = null,
        AccountRepository? accounts = null,
        IClaudeEnvironment? environment = null)
    {
        _ignoredErrors = ignoredErrors;
        _accounts = accounts;
        _environment = environment;
        _sources = sources;
        _adapters = adapters;
        _changes = changes;
        _repository = repository;
        _calculator = calculator;
        _clock = clock;
        _logger = logger;
        var settings = options.Value;
        // Zero or negative falls back to 5 seconds; a zero interval would turn the reconcile wait
        // into a busy loop.
        _scanInterval = TimeSpan.FromSeconds(settings.ScanIntervalSeconds > 0 ? settings.ScanIntervalSeconds : 5);
        // A negative debounce is clamped to zero, since a negative TimeSpan delay would be
        // rejected.
        _debounce = TimeSpan.FromMilliseconds(Math.Max(0, settings.DebounceMilliseconds));
    }

    /// <summary>Health of one source, or null while it has no collector.</summary>
    public CollectionStatusSnapshot? GetStatus(long dataSourceId)
    {
        lock (_gate) { return _collectors.GetValueOrDefault(dataSourceId)?.Status.Current; }
    }

    /// <summary>The collector's status store, or null while it has no collector.</summary>
    internal CollectionStatusStore? GetStatusStore(long dataSourceId)
    {
        lock (_gate) { return _collectors.GetValueOrDefault(dataSourceId)?.Status; }
    }

    /// <summary>Whether the source is still being scanned right now.</summary>
    internal bool IsRunning(long dataSourceId)
    {
        lock (_gate) { return _collectors.GetValueOrDefault(dataSourceId)?.IsRunning == true; }
    }

    /// <summary>The collector for a saved source, creating it once, without changing what happens to it.</summary>
    internal SourceCollector GetOrCreateSource(DataSourceRecord source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var adapter = _adapters.Find(source.Tool) ?? throw new InvalidOperationException("The source's tool has no adapter.");
        return GetOrCreate(source.Id, source.RootPath ?? throw new InvalidOperationException("The source has no folder."), adapter);
    }

    /// <summary>
    /// Asks a live source's running collector to scan. <see cref="ScanRequestResult.NotFound"/>
    /// means the source exists but is not scanning right now — its folder is missing,
    /// its tool has no adapter, or collection is paused — which is its own, recoverable
    /// answer rather than a missing source.
    /// </summary>
    public ScanRequestResult RequestScan(DataSourceRecord source, string? relativePath)
    {
        ArgumentNullException.ThrowIfNull(source);
        var adapter = source.RootPath is null ? null : _adapters.Find(source.Tool);
        return adapter is null
            ? ScanRequestResult.NotFound
            : GetOrCreate(source.Id, source.RootPath!, adapter).RequestScan(relativePath);
    }

    /// <summary>Asks every running source to scan, and wakes a deferred host scan.</summary>
    public void RequestScanAll()
    {
        SourceCollector[] all;
        lock (_gate) { all = [.. _collectors.Values]; }
        foreach (var collector in all) { collector.Wake(); }
        _changes.Notify();
    }

    /// <summary>
    /// Stops a source's collection and keeps it stopped until the returned guard is disposed.
    /// The guard restarts the source when the collector for it still exists, so it is safe to
    /// dispose after deleting that source, which removes its collector.
    /// </summary>
    public async Task<IAsyncDisposable> SuspendAsync(long dataSourceId, CancellationToken cancellationToken)
    {
        await _reconcileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SourceCollector? collector;
            lock (_gate)
            {
                // Counted before stopping the collector, so a reconcile queued behind this gate
                // already sees the source as suspended and does not restart it.
                _suspended[dataSourceId] = _suspended.GetValueOrDefault(dataSourceId) + 1;
                _collectors.TryGetValue(dataSourceId, out collector);
            }
            // A source with no collector yet is still counted, so it stays uncollected until the
            // guard is disposed.
            if (collector is not null) { await collector.StopAsync().ConfigureAwait(false); }
        }
        finally { _reconcileGate.Release(); }
        return new Suspension(this, dataSourceId);
    }

    private void Resume(long dataSourceId)
    {
        lock (_gate)
        {
            // Dropping the entry at zero keeps the suspension check a plain key lookup; a stray
            // extra Resume is harmless because it is removed, not stored as negative.
            var remaining = _suspended.GetValueOrDefault(dataSourceId) - 1;
            if (remaining > 0) { _suspended[dataSourceId] = remaining; }
            else { _suspended.Remove(dataSourceId); }
        }
        // Wakes the host loop so the resumed source restarts at once instead of after the next
        // scan interval.
        _changes.Notify();
    }

    private SourceCollector GetOrCreate(long id, string rootPath, IUsageSourceAdapter adapter)
    {
        lock (_gate)
        {
            if (!_collectors.TryGetValue(id, out var collector))
            {
                collector = new SourceCollector(id, rootPath, adapter, _repository, _calculator, _clock, _scanInterval, _debounce, _logger, _ignoredErrors, _accounts, _environment);
                _collectors[id] = collector;
            }
            return collector;
        }
    }

    /// <summary>Runs until the host stops. Yields first so startup never waits on a watcher.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without the yield the synchronous part of this method, including the re-pricing setup,
        // would run inside host startup.
        await Task.Yield();
        _hostToken = stoppingToken;
        try
        {
            // Runs before _running is set, so no source scans while stored costs are being
            // rewritten.
            await RecalculateCostsOnceAsync(stoppingToken).ConfigureAwait(false);
            lock (_gate) { _running = true; }
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await ReconcileAsync(stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception failure)
                {
                    _logger.LogError("Could not reconcile the data sources ({Failure}); retrying",
                        SourceCollector.Describe(failure is CollectionDatabaseException { InnerException: { } inner } ? inner : failure));
                }
                // Sleeps until a settings change is signalled or the scan interval passes,
                // whichever comes first, then reconciles again.
                await _changes.WaitAsync(_scanInterval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        finally
        {
            List<SourceCollector> remaining;
            lock (_gate)
            {
                _running = false;
                remaining = [.. _collectors.Values];
            }
            // Stops every collector even when the loop ended by a failure, so no watcher outlives
            // the host.
            await Task.WhenAll(remaining.Select(c => c.StopAsync())).ConfigureAwait(false);
        }
    }

    private async Task RecalculateCostsOnceAsync(CancellationToken ct)
    {
        try { await RecalculateCostsAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception failure)
        {
            _logger.LogError("Pricing recalculation failed ({Failure}); collection continues with the stored costs",
                SourceCollector.Describe(failure is CollectionDatabaseException { InnerException: { } inner } ? inner : failure));
        }
    }

    /// <summary>
    /// Re-prices stored events priced under an older table, or still
    /// unpriced, against the current one. A model added since a scan turns
    /// from unpriced into priced here and in every summary.
    ///
    /// One statement per batch, kept small: a pass over the whole
    /// history must never hold the write lock long enough to starve a source
    /// that is scanning at the same moment.
    /// </summary>
    private async Task RecalculateCostsAsync(CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var total = 0;
        var droppedFromReference = 0;
        var versions = new List<string>();

        foreach (var pricing in _calculator.Table.Providers)
        {
            var provider = pricing.Provider;
            var version = _calculator.Table.VersionFor(provider);
            versions.Add(version);
            SourcedEvent? cursor = null;
            while (true)
            {
                // Copied into a local so the lambda, which DatabaseGuard may run more than once,
                // sees this batch's cursor and not a later one.
                var after = cursor;
                var batch = await DatabaseGuard.RunAsync(() => _repository.GetEventsWithPricingVersionOtherThanAsync(
                    provider, version, RecalculationBatchSize, after, ct)).ConfigureAwait(false);
                // Paging is keyset by the last event of the batch; an empty batch means every
                // event for this provider now carries the current version.
                if (batch.Count == 0) { break; }
                cursor = batch[^1];
                var updates = batch.Select(e => new EventCostUpdate(e.DataSourceId, e.Event.Source, e.Event.EventKey, CostMapper.ForEvent(_calculator, e.Event))).ToList();
                total += await DatabaseGuard.RunAsync(() => _repository.UpdateCostsAsync(updates, ct)).ConfigureAwait(false);
            }
        }

        var reference = _calculator.Reference;
        if (reference is not null)
        {
            versions.Add(reference.Version);
            if (reference.DiscardedCount > 0)
            {
                _logger.LogWarning("Reference pricing {PricingVersion} ignored {Discarded} invalid or duplicate entries", reference.Version, reference.DiscardedCount);
            }
            SourcedEvent? cursor = null;
            while (true)
            {
                var after = cursor;
                var batch = await DatabaseGuard.RunAsync(() => _repository.GetEventsForReferenceRecalculationAsync(
                    RecalculationBatchSize, after, ct)).ConfigureAwait(false);
                if (batch.Count == 0) { break; }
                cursor = batch[^1];
                var updates = batch.Select(e => new EventCostUpdate(e.DataSourceId, e.Event.Source, e.Event.EventKey, CostMapper.ForEvent(_calculator, e.Event))).ToList();
                // Counts events that were priced by reference pricing before and came out unpriced
                // now, e.g. 3 of 1000 in a batch adds 3.
                droppedFromReference += batch.Zip(updates, (e, u) => TokensUsage.Core.Pricing.ReferencePrices.IsReferenceVersion(e.PreviousPricingVersion) && u.Cost?.Status == "unpriced").Count(dropped => dropped);
                total += await DatabaseGuard.RunAsync(() => _repository.UpdateCostsAsync(updates, ct)).ConfigureAwait(false);
            }
            // Never logged per event: prompts and costs stay local.
            if (droppedFromReference > 0)
            {
                _logger.LogWarning("Reference pricing {PricingVersion} no longer covers {Dropped} stored events; they went back to unpriced", reference.Version, droppedFromReference);
            }
        }

        // The checkpoint runs only after rows were changed, folding the write-ahead log back into
        // the database file.
        if (total > 0)
        {
            await DatabaseGuard.RunAsync(() => _repository.CheckpointWalAsync(ct)).ConfigureAwait(false);
        }
        _logger.LogInformation(
            "Pricing recalculation finished: {Recalculated} events moved to tables {PricingVersion} in {DurationMs} ms"
            , total, string.Join(", ", versions), (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        await _reconcileGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var all = await DatabaseGuard.RunAsync(() => _sources.GetAllAsync(ct)).ConfigureAwait(false);
            var existing = all.Select(r => r.Id).ToHashSet();
            var desired = new HashSet<long>();
            foreach (var record in all)
            {
                // Disabled sources keep their data and settings untouched on disk.
                if (!record.Enabled || record.RootPath is null) { continue; }
                var adapter = _adapters.Find(record.Tool);
                if (adapter is null)
                {
                    if (_unsupported.Add(record.Id)) { _logger.LogWarning("Source {DataSourceId}: no adapter for its tool; not collected", record.Id); }
                    continue;
                }
                bool suspended;
                // Also true before the first re-pricing completes, so nothing is started until
                // _running is set.
                lock (_gate) { suspended = _suspended.ContainsKey(record.Id) || !_running; }
                if (suspended) { continue; }
                desired.Add(record.Id);
                GetOrCreate(record.Id, record.RootPath, adapter).Start(_hostToken);
            }
            List<SourceCollector> stopping;
            List<SourceCollector> removed;
            lock (_gate)
            {
                // Stopped but kept: a disabled or suspended source keeps its collector and status
                // so it can resume.
                stopping = [.. _collectors.Values.Where(c => !desired.Contains(c.DataSourceId) && c.IsRunning)];
                // Only sources deleted from storage lose their collector; these are removed under
                // the lock, then stopped and disposed outside it.
                removed = [.. _collectors.Values.Where(c => !existing.Contains(c.DataSourceId))];
                foreach (var gone in removed) { _collectors.Remove(gone.DataSourceId); }
            }
            await Task.WhenAll(stopping.Select(c => c.StopAsync())).ConfigureAwait(false);
            foreach (var gone in removed)
            {
                await gone.StopAsync().ConfigureAwait(false);
                gone.Dispose();
            }
        }
        finally { _reconcileGate.Release(); }
    }

    public override void Dispose()
    {
        lock (_gate)
        {
            foreach (var collector in _collectors.Values) { collector.Dispose(); }
        }
        base.Dispose();
    }

    private sealed class Suspension(ClaudeHistoryCollector owner, long dataSourceId) : IAsyncDisposable
    {
        private int _disposed;
        public ValueTask DisposeAsync()
        {
            // Disposing the guard twice resumes only once, so a second dispose cannot release
            // another holder's suspension.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) { owner.Resume(dataSourceId); }
            return ValueTask.CompletedTask;
        }
    }
}
