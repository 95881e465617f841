using TokensUsage.Contracts;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Collection status of one data source, as the dashboard polls it.
/// </summary>
public sealed record CollectionStatusSnapshot(
    long DataSourceId,
    string RootPath,
    CollectionState State,
    DateTimeOffset? LastScanAt,
    long? LastScanDurationMs,
    int LastScanNewFiles,
    int LastScanNewRequests,
    DateTimeOffset? InitialImportCompletedAt,
    int FilesTotal,
    int FilesProcessed,
    int FilesWithErrors,
    IReadOnlyList<FileError> Errors,
    string? LastErrorCode,
    int? CleanupPeriodDays)
{
    /// <summary>
    /// Requests seen again and ignored because the same request was already stored.
    /// </summary>
    public long DuplicatesSkipped { get; init; }

    /// <summary>
    /// Source files set aside whole, awaiting a manual decision.
    /// </summary>
    public int FilesIgnored { get; init; }

    /// <summary>
    /// Lines set aside inside imported files, awaiting a manual decision.
    /// </summary>
    public long LinesIgnored { get; init; }
}
