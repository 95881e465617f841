namespace TokensUsage.Probe.Collection;

/// <summary>Result of operator-declared root creation, with the reason when refused.</summary>
public sealed record DataSourceCreateResult(
    DataSourceCreateStatus Status,
    DataSourceTransport? Source,
    IReadOnlyList<ScanWarning> Warnings);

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
