using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TokensUsage.Contracts;
using TokensUsage.Probe.Storage;
using TokensUsage.Probe.Storage.Protection;

namespace TokensUsage.Probe.Collection;

// Lifecycle management of data sources (ADR-013). The single point where the table is
// manipulated — the HTTP controller and the startup services delegate here. Every
// create / edit / delete / re-enable notifies DataSourceChangeSignal so the collector
// reacts.
//
// Deliberately NOT ICollectionSettingsSource: the source list lives in data_source and the
// per-source settings live there too; the row holds ids (FKs), not copies (ADR-016 §6.4).
public sealed class DataSourceService : IHistoryRetentionSource
{
    // The source that existed before sources were configurable.
    private const long LegacyDataSourceId = 1;

    // Used when a source's cleanup period cannot be read.
    private const int DefaultCleanupPeriodDays = 30;

    private readonly DataSourceRepository _repository;
    private readonly UsageRepository _usage;
    private readonly UsageSourceAdapters _adapters;
    private readonly IClaudeEnvironment _environment;
    private readonly DataSourceChangeSignal _signal;
    private readonly ILogger<DataSourceService> _logger;
    private readonly AccountRepository? _accounts;

    // Why a source exists but produces nothing — the path came from a configuration
    // variable; the variable can change between restarts, so this may be recomputed every
    // startup.
    private readonly ConcurrentDictionary<long, string> _bindingProblems = new();

    public DataSourceService(
        DataSourceRepository repository,
        UsageRepository usage,
        UsageSourceAdapters adapters,
        IClaudeEnvironment environment,
        DataSourceChangeSignal changes,
        ILogger<DataSourceService> logger,
        // Null only in tests that do not exercise the account link; production supplies it.
        AccountRepository? accounts = null)
    {
        _repository = repository;
        _usage = usage;
        _adapters = adapters;
        _environment = environment;
        _signal = changes;
        _logger = logger;
        _accounts = accounts;
    }

    public string? GetBindingProblem(long dataSourceId)
        => _bindingProblems.GetValueOrDefault(dataSourceId);

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Before detection, so an existing state keeps the folder it was tracked under —
        // and so a problem with the legacy root cannot inflate files_found by a detected
        // root's files.
        var legacy = await _repository.GetAsync(LegacyDataSourceId, cancellationToken);
        // Only a legacy row still without a folder is bound; once bound, later starts skip this
        // and go straight to detection.
        if (legacy is { RootPath: null })
        {
            var adapter = _adapters.Find(legacy.Tool);
            // An adapter missing for the legacy tool leaves the row unbound and records no binding
            // problem.
            if (adapter is not null)
            {
                var root = await ChooseLegacyRootAsync(adapter, cancellationToken);
                if (root is null)
                {
                    // Problems are kept in memory only, so they are rebuilt at each start rather
                    // than persisted.
                    _bindingProblems[LegacyDataSourceId] = "legacy-root-not-found";
                    _logger.LogWarning(
                        "Source {DataSourceId}: no folder has its history files; it stays without a folder",
                        LegacyDataSourceId);
                }
                else
                {
                    var bound = await _repository.BindLegacyAsync(
                        root.RootPath, adapter.DefaultLabel(root.RootPath),
                        root.Origin.ToString(), cancellationToken);
                    if (bound == LegacyBindResult.Conflict)
                    {
                        // Another source already owns that folder; do not collide on
                        // (tool, root path) nor pop the row out of the list. It stays
                        // without a folder, like a missing one — the operator can rebind it.
                        _bindingProblems[LegacyDataSourceId] = "legacy-root-in-use";
                        _logger.LogWarning(
                            "Source {DataSourceId}: its former folder already belongs to another source; it stays without a folder",
                            LegacyDataSourceId);
                    }
                }
            }
        }

        await DetectAsync(cancellationToken);
    }

    // The former environment-variable location may have moved between restarts (ADR-013
    // §6.6); pick whichever candidate really holds this source's files — a root may hold
    // several trees of the same tool, so the count is of this source's existing files, not
    // of the root's — else keep the default-location candidate.
    private async Task<DetectedRoot?> ChooseLegacyRootAsync(
        IUsageSourceAdapter adapter, CancellationToken cancellationToken)
    {
        var candidate = adapter.ResolveLegacyRoot(_environment);

        // The state's known files — relative paths are stable, so this works even when the
        // folder moved.
        var checkpoints = await _usage.GetCheckpointsAsync(
            LegacyDataSourceId, adapter.EventSource, cancellationToken);
        var paths = checkpoints.Select(c => c.Path).ToList();
        if (paths.Count == 0)
        {
            return candidate; // nothing known yet (first start) — keep the default location
        }

        // With no candidate, any detected root holding at least one known file can win; a
        // candidate with zero matches is dropped rather than kept.
        var candidateMatches = candidate is null ? 0 : CountExisting(candidate.RootPath, paths);
        // A detected root wins only with strictly more matches than the candidate, so a tie keeps
        // the candidate; among equal-best roots the first in detection order is taken.
        var best = adapter.DetectRoots(_environment)
            .Select(r => (Root: r, Matches: CountExisting(r.RootPath, paths)))
            .Where(r => r.Matches > candidateMatches && r.Matches > 0)
            .OrderByDescending(r => r.Matches)
            .Select(r => r.Root)
            .FirstOrDefault();

        // Null when known files exist but no root holds any of them, which the caller reports as
        // legacy-root-not-found. Example: candidate holds 3 of 10 files, a detected root 7, so the
        // detected root is chosen.
        return best ?? (candidateMatches > 0 ? candidate : null);
    }

    private static int CountExisting(string root, IReadOnlyList<string> relativePaths)
    {
        var count = 0;
        foreach (var relative in relativePaths)
        {
            try
            {
                // Stored relative paths use '/', so they are turned into the platform separator
                // before combining with the root.
                if (File.Exists(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))))
                {
                    count++;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Unusable paths do not count
            }
        }

        return count;
    }

    // Creates the sources for roots no configured source claims. A customized, paused, or
    // manual source covers its own tree; only genuinely new roots become new sources.
    public async Task<int> DetectAsync(CancellationToken cancellationToken)
    {
        var created = 0;
        foreach (var adapter in _adapters.All)
        {
            foreach (var root in adapter.DetectRoots(_environment))
            {
                // AddIfMissingAsync leaves an already known (tool, root) untouched, so repeated
                // detection at every start creates no duplicates.
                var result = await _repository.AddIfMissingAsync(
                    adapter.Tool.ToString(), root.RootPath, adapter.DefaultLabel(root.RootPath),
                    root.Origin.ToString(), enabled: true, cancellationToken);
                if (result.Created)
                {
                    created++;
                    _logger.LogInformation("Source {DataSourceId} detected ({Tool}, {Origin})",
                        result.Source.Id, adapter.Tool, root.Origin);
                }
            }
        }

        // One notification per detection pass, and none when nothing new appeared, so the
        // collector is not woken needlessly.
        if (created > 0)
        {
            _signal.Notify();
        }

        return created;
    }

    public async Task<DataSourceCreateResult> AddManualAsync(
        DataSourceTool tool, string rootPath, string? label, CancellationToken cancellationToken)
    {
        // Enum.IsDefined rejects numeric values cast into the enum that no named member covers.
        if (!Enum.IsDefined(tool) || _adapters.Find(tool) is not { } adapter)
        {
            return new DataSourceCreateResult(DataSourceCreateStatus.InvalidTool, null, RootPathProblem.None);
        }

        if (label is not null && !DataSourceLabels.IsValid(label))
        {
            return new DataSourceCreateResult(DataSourceCreateStatus.InvalidLabel, null, RootPathProblem.None);
        }

        // Syntax and path rules first; the directory must already exist (ADR-013 §6.5).
        var check = RootPathGuard.Check(rootPath, _environment.GetHomeDirectory());
        var root = check.NormalizedPath;
        if (root is null)
        {
            return new DataSourceCreateResult(DataSourceCreateStatus.InvalidPath, null, check.Problem);
        }

        // A path that passes the guard but lacks the tool's history directory is rejected with no
        // specific path problem.
        if (!adapter.HasHistoryDirectory(root))
        {
            return new DataSourceCreateResult(DataSourceCreateStatus.InvalidPath, null, RootPathProblem.None);
        }

        var result = await _repository.AddIfMissingAsync(
            tool.ToString(), root, label ?? adapter.DefaultLabel(root), "Manual",
            enabled: true, cancellationToken);
        // An existing source for the same tool and root is returned as Duplicate together with
        // that source, and no change is signalled.
        if (!result.Created)
        {
            return new DataSourceCreateResult(DataSourceCreateStatus.Duplicate, result.Source, RootPathProblem.None);
        }

        _logger.LogInformation("Source {DataSourceId} added manually ({Tool})", result.Source.Id, tool);
        _signal.Notify();
        return new DataSourceCreateResult(DataSourceCreateStatus.Created, result.Source, RootPathProblem.None);
    }

    public async Task<(DataSourceUpdateStatus Status, DataSourceRecord? Source)> UpdateAsync(
        long id, string? label, bool? enabled, CancellationToken cancellationToken)
    {
        if (label is not null && !DataSourceLabels.IsValid(label))
        {
            return (DataSourceUpdateStatus.InvalidLabel, null);
        }

        var source = await _repository.UpdateAsync(id, label, enabled, cancellationToken);
        if (source is null)
        {
            return (DataSourceUpdateStatus.NotFound, null);
        }

        // A label-only edit changes nothing the collector reads, so only an enabled change
        // notifies it.
        if (enabled is not null)
        {
            _logger.LogInformation("Source {DataSourceId} {Change}", id, enabled.Value ? "enabled" : "disabled");
            _signal.Notify();
        }

        return (DataSourceUpdateStatus.Updated, source);
    }

    public Task<DataSourceDeleteResult?> GetDeleteBlockerAsync(long id, CancellationToken cancellationToken)
        => _repository.GetDeleteBlockerAsync(id, cancellationToken);

    public async Task<DataSourceDeleteResult> DeleteAsync(long id, CancellationToken cancellationToken)
    {
        var result = await _repository.DeleteAsync(id, cancellationToken);
        if (result == DataSourceDeleteResult.Deleted)
        {
            _logger.LogInformation("Source {DataSourceId} removed", id);
            _signal.Notify();
        }

        return result;
    }

    public async Task<IReadOnlyList<DataSourceItem>> ListAsync(CancellationToken cancellationToken)
    {
        var sources = await _repository.GetAllAsync(cancellationToken);
        var stats = await _repository.GetStatsAsync(cancellationToken);
        var links = await GetAccountLinksAsync(cancellationToken);
        // Rows ToItem rejects (unknown tool or origin) are dropped by OfType rather than listed as
        // null.
        return sources
            .Select(s => ToItem(s, stats.GetValueOrDefault(s.Id), AccountOf(links, s.Id)))
            .OfType<DataSourceItem>()
            .ToList();
    }

    private async Task<Dictionary<long, long>> GetAccountLinksAsync(CancellationToken cancellationToken)
    {
        if (_accounts is null)
        {
            return new Dictionary<long, long>();
        }

        var current = await _accounts.GetCurrentLinksAsync(cancellationToken);
        // ToDictionary throws on a repeated DataSourceId, so current links must hold at most one
        // account per source.
        return current.ToDictionary(l => l.DataSourceId, l => l.AccountId);
    }

    public async Task<DataSourceItem?> GetItemAsync(long id, CancellationToken cancellationToken)
    {
        var source = await _repository.GetAsync(id, cancellationToken);
        if (source is null)
        {
            return null;
        }

        var stats = await _repository.GetStatsAsync(cancellationToken);
        var links = await GetAccountLinksAsync(cancellationToken);
        return ToItem(source, stats.GetValueOrDefault(id), AccountOf(links, id));
    }

    private static long? AccountOf(Dictionary<long, long> links, long dataSourceId)
        => links.TryGetValue(dataSourceId, out var accountId) ? accountId : null;

    public DataSourceItem? ToItem(DataSourceRecord source, DataSourceStats? stats, long? accountId = null)
    {
        if (!UsageSourceAdapters.TryParseTool(source.Tool, out var tool)
            || !UsageSourceAdapters.TryParseOrigin(source.Origin, out var origin))
        {
            // An unknown tool or origin value — do not guess. v002 enforced both
            // vocabularies; a row outside them is only possible through a manual DB edit.
            _logger.LogWarning("Source {DataSourceId} has an unknown tool or origin; it is not listed", source.Id);
            return null;
        }

        // A source without a folder is listed with an empty root and RootExists false, never probing
        // the current directory.
        var root = source.RootPath ?? "";
        return new DataSourceItem(
            source.Id, tool, source.Label, root, origin, source.Enabled,
            RootExists: root.Length > 0 && Directory.Exists(root),
            stats?.Requests ?? 0, stats?.LastEventAt, accountId);
    }

    // The shortest adapter cleanup period among the enabled, locatable sources — the
    // history_protection_status estimate applies one horizon to all sources, so the
    // strictest tool decides; a period that cannot be read counts as the default period.
    // Null when no enabled, locatable source has a known tool.
    public async Task<int?> GetShortestCleanupPeriodDaysAsync(CancellationToken cancellationToken)
    {
        int? shortest = null;
        foreach (var source in await _repository.GetAllAsync(cancellationToken))
        {
            // Paused sources and sources without a folder do not shorten the horizon.
            if (!source.Enabled || source.RootPath is null)
            {
                continue;
            }

            var adapter = _adapters.Find(source.Tool);
            if (adapter is null)
            {
                continue;
            }

            // Example: periods 14, unreadable (30) and 60 give 14.
            var days = adapter.ReadCleanupPeriodDays(source.RootPath) ?? DefaultCleanupPeriodDays;
            shortest = shortest is null ? days : Math.Min(shortest.Value, days);
        }

        return shortest;
    }
}
