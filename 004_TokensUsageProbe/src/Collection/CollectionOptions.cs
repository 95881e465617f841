namespace TokensUsage.Probe.Collection;

/// <summary>
/// Tunables for the collector: the interval of the periodic scan and the coalescing of
/// file-system events.
/// </summary>
public sealed class CollectionOptions
{
    /// <summary>Configuration section bound by the host.</summary>
    public const string SectionName = "TokensUsage:Collection";

    /// <summary>
    /// Seconds between the periodic scans.
    /// </summary>
    public double ScanIntervalSeconds { get; set; } = 5d;

    /// <summary>
    /// Milliseconds file-system events are coalesced before a targeted collection runs.
    /// </summary>
    public int DebounceMilliseconds { get; set; } = 500;
}
