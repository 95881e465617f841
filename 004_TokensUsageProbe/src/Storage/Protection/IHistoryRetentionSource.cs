namespace TokensUsage.Probe.Storage.Protection;

/// <summary>
/// Source of the shortest cleanup window configured across known tool history roots.
/// </summary>
public interface IHistoryRetentionSource
{
    /// <summary>
    /// Reads the shortest known cleanup window in days at write time. Null means the retention
    /// configuration could not be read.
    /// </summary>
    Task<int?> GetShortestCleanupPeriodDaysAsync(CancellationToken cancellationToken);
}
