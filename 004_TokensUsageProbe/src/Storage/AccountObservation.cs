namespace TokensUsage.Probe.Storage;

/// <summary>
/// What one quota reading did to its data source's open switch interval.
/// </summary>
public enum AccountObservation
{
    /// <summary>The source's first recorded quota belonging.</summary>
    Linked,

    /// <summary>Same account as the open interval — nothing recorded.</summary>
    Unchanged,

    /// <summary>A different account — the open interval closed.</summary>
    Switched,

    /// <summary>The source no longer exists — nothing recorded.</summary>
    SourceMissing,
}
