namespace TokensUsage.Probe.Storage;

/// <summary>Outcome of deleting a data source.</summary>
public enum DataSourceDeleteResult
{
    /// <summary>The source is gone.</summary>
    Deleted,

    /// <summary>No data source has that id.</summary>
    NotFound,

    /// <summary>The source has minted events.</summary>
    HasEvents,

    /// <summary>The source was not added manually and cannot be removed.</summary>
    NotManual,
}
