namespace TokensUsage.Probe.Collection;

/// <summary>Outcome of asking for a scan of one data source.</summary>
public enum ScanRequestResult
{
    /// <summary>A scan is running or queued for the source.</summary>
    Accepted,

    /// <summary>The source's root is present but is not a readable local directory.</summary>
    InvalidPath,

    /// <summary>No source is stored under the requested id.</summary>
    NotFound,
}
