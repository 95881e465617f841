namespace TokensUsage.Probe.Storage;

/// <summary>
/// A place a tool writes its logs, as the user sees it.
///
/// The origin is carried here so that every read has it without a separate lookup.
/// </summary>
public sealed record DataSourceRecord(
    long Id,
    string Tool,
    string RootPath,
    string? Label,
    string Origin,
    bool Enabled,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);

/// <summary>A source with what it has accounted for, for the manage-sources list.</summary>
public sealed record DataSourceStats(long Requests, DateTimeOffset? LastEventAt);

/// <summary>
/// Created is false when the root matched an existing source, which is then returned instead of a
/// new row.
/// </summary>
public sealed record DataSourceAddResult(DataSourceRecord Source, bool Created);
