namespace TokensUsage.Core.Ingestion;

/// <summary>
/// What <see cref="IngestionPipeline"/> extracts when it is pointed at one file.
/// </summary>
public sealed record FileReadSummary(
    IReadOnlyList<UsageEvent> Events,
    long EndOffset,
    int LinesRead,
    int LinesIgnored,
    int LinesMalformed,
    string? FirstError);
