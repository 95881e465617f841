using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

/// <summary>
/// Body for triggering a collection scan.
/// </summary>
/// <param name="DataSourceId">Target data source, if any.</param>
/// <param name="Path">Filesystem path to scan, if any.</param>
public sealed record CollectionScanRequest(long? DataSourceId, string? Path);
