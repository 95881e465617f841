namespace TokensUsage.Probe.Collection;

// The enum of DataSourceCreateResult.2.cs, which stays out of the build (its record repeats
// DataSourceCreateResult.cs in another shape that no caller uses).

/// <summary>Why a labeled root creation was (not) applied.</summary>
public enum DataSourceCreateStatus
{
    /// <summary>Created and counted.</summary>
    Created,

    /// <summary>The tool does not name a registered adapter.</summary>
    InvalidTool,

    /// <summary>The label fails the owner label contract.</summary>
    InvalidLabel,

    /// <summary>The path does not resolve to a local absolute root.</summary>
    InvalidPath,

    /// <summary>The exact stored path is already a root.</summary>
    Duplicate,
}
