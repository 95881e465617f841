namespace TokensUsage.Probe.Collection;

/// <summary>Result of an owner label update.</summary>
public sealed record DataSourceUpdateResult(
    DataSourceUpdateStatus Status,
    DataSourceTransport? Source);

/// <summary>Outcome of a label update; only a label is ever mutated.</summary>
public enum DataSourceUpdateStatus
{
    /// <summary>Label updated in place.</summary>
    Updated,

    /// <summary>No root is stored under the requested ID.</summary>
    NotFound,

    /// <summary>The new label fails the owner label contract.</summary>
    InvalidLabel,
}
