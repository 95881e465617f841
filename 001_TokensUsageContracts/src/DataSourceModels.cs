/*
 * Immutable records for listing, creating and updating data sources; each list item pairs a tool
 * and root path with origin, enabled and existence flags, request count and last event time.
 */
namespace TokensUsage.Contracts;

public sealed record DataSourceItem(
    long Id,
    DataSourceTool Tool,
    string Label,
    string RootPath,
    DataSourceOrigin Origin,
    bool Enabled,
    bool RootExists,
    long Requests,
    DateTimeOffset? LastEventAt,
    long? AccountId = null);

public sealed record DataSourceListResponse(IReadOnlyList<DataSourceItem> Items);

public sealed record DataSourceCreateRequest(
    DataSourceTool Tool,
    string RootPath,
    string? Label);

/// <summary>
/// Both fields default to null, so a caller can omit either one.
/// </summary>
public sealed record DataSourceUpdateRequest(
    string? Label = null,
    bool? Enabled = null);
