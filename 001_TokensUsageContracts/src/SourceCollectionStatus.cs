/*
 * Bundles one data source's identity, configuration, collection state, last-scan figures, file
 * counts and errors into a single immutable snapshot.
 */
using System;
using System.Collections.Generic;

namespace TokensUsage.Contracts;

/// <summary>
/// Ignored file and line counts default to zero, so callers may omit them.
/// </summary>
public sealed record SourceCollectionStatus(
    long DataSourceId,
    string Label,
    DataSourceTool Tool,
    string RootPath,
    DataSourceOrigin Origin,
    bool Enabled,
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
    int? CleanupPeriodDays,
    int FilesIgnored = 0,
    long LinesIgnored = 0);
