namespace TokensUsage.Probe.Collection;

// The enum of DataSourceUpdateResult.cs, which stays out of the build (its record is unused and
// names a type that does not exist).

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
