/*
 * Positional records define the request and response bodies for usage, session, budget, pricing,
 * collection, data source and account endpoints, with larger responses nesting smaller records
 * such as SessionSummary inside SessionListResponse. The source-generated JSON context registers
 * most of these types with web defaults and string enums. Optional constructor parameters carry
 * defaults, so callers and deserialized bodies may leave them out.
 */
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

/// <summary>
/// Only Totals and SessionCount are required; each later field falls back to null when it is not
/// supplied.
/// </summary>
public record SummaryResponse(
    UsageTotals Totals,
    int SessionCount,
    DateTimeOffset? LastAggregatedAt = null,
    decimal? LimitUsedPct = null,
    string? CurrentWindowName = null,
    string? Scope = null,
    string? ProjectPath = null,
    string? ProjectName = null,
    SubagentTotals? SubagentTotals = null);

/// <summary>
/// The three subagent fields after SubagentRequests default to zero, so passing only the first nine
/// arguments yields a count of 0, a cost of 0m and 0 unpriced requests.
/// </summary>
public record SessionSummary(
    string SessionId,
    string? ProjectPath,
    string? ProjectName,
    string? GitBranch,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string? PredominantModel,
    UsageTotals Totals,
    int SubagentRequests,
    int SubagentCount = 0,
    decimal SubagentCostUsd = 0m,
    int SubagentUnpricedRequests = 0);

public record TimeSeriesPoint(DateTimeOffset Bucket, UsageTotals Totals);
public record TimeSeriesResponse(string Bucket, IReadOnlyList<TimeSeriesPoint> Points);

public record BreakdownResponse(string GroupBy, IReadOnlyList<BreakdownEntry> Groups);
public record ProjectListResponse(IReadOnlyList<ProjectInfo> Projects);
public record ExpensiveRequestsGroup(
    string? Name, string? SessionId, string? ProjectPath,
    string? ProjectName, string? Provider, decimal CostUsd);
public record ExpensiveRequestsResponse(
    IReadOnlyList<ExpensiveRequestsGroup> Groups,
    string GroupBy,
    string Metric);

/// <summary>
/// TotalCount is kept separate from Sessions.Count, so one page can hold fewer sessions than the
/// full total.
/// </summary>
public record SessionListResponse(IReadOnlyList<SessionSummary> Sessions, int TotalCount, int Offset, int Limit);
public record SessionDetailResponse(SessionSummary Session, IReadOnlyList<UsageRecord> Requests);

/// <summary>
/// LimitUsdWeeklySubagents falls back to 0m when a request gives only the weekly limit.
/// </summary>
public record BudgetUpsertRequest(decimal LimitUsdWeekly, decimal LimitUsdWeeklySubagents = 0m);
public record BudgetListResponse(IReadOnlyList<BudgetItem> Budgets);

public record PricingResponse(IReadOnlyList<PricingItem> Prices, bool Stale, DateTimeOffset? LastSyncedAt);

/// <summary>
/// Every field is optional, so an empty body yields a request with all five values null.
/// </summary>
public record CollectionScanRequest(
    string? Source = null,
    int? AccountId = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    DateTimeOffset? Since = null);

/// <summary>
/// IgnoreAllFromSource is false unless the caller sets it.
/// </summary>
public record IgnoredErrorRequest(string Source, string Reason, bool IgnoreAllFromSource = false);

public record SourceCollectionStatus(
    string Source,
    bool Exists,
    string? Error,
    DateTimeOffset? LastRunAt,
    DowntimeNotice? Downtime = null);

public record BackupStatus(
    bool Enabled,
    string? ParentPath,
    string? LastBackupAt,
    string? Mode);

public record CollectionStatusResponse(
    bool ScanActive,
    DateTimeOffset? LastRunAt,
    IReadOnlyList<SourceCollectionStatus> Sources,
    BackupStatus Backup);

public record HealthResponse(string Status);

/// <summary>
/// The context's string enum converter writes these values by name rather than by number.
/// </summary>
public enum LimitState { Unknown, Ok, NoLimit }

public record LimitsResponse(int CodexAccounts, int ClaudeAccounts);

public record DataSourceItem(string Name, string Type, string Path, bool Captured);
public record DataSourceListResponse(IReadOnlyList<DataSourceItem> Sources);

public record DataSourceCreateRequest(string Name, string Type, string Path);
public record DataSourceUpdateRequest(string Name, string Type, string Path);

public record AccountItem(
    int Id,
    string Email,
    int DataSourceId,
    string DataSourceName,
    string DataSourceType,
    string Path,
    string? Label,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    string? LastReportedPlan);

public record AccountListResponse(IReadOnlyList<AccountItem> Accounts);

public record AccountUpdateRequest(string Label);

public record ProviderListResponse(IReadOnlyList<string> Providers);
/// <summary>
/// Unlike BudgetUpsertRequest, this record has no defaults, so all six values must be given.
/// AccountId may be null.
/// </summary>
public record BudgetItem(string ScopeType, int? AccountId, string Provider, decimal LimitUsdWeekly, decimal LimitUsdWeeklySubagents, bool LimitSubagentsStandalone);
