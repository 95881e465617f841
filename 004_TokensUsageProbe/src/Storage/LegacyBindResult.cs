namespace TokensUsage.Probe.Storage;

// The enum of LegacyBackfillStore.cs, which stays out of the build (it repeats
// DataSourceRepository.BindLegacyAsync against a type and a table that do not exist).

/// <summary>Outcome of binding the legacy data source.</summary>
public enum LegacyBindResult
{
    /// <summary>The binding was recorded.</summary>
    Bound,

    /// <summary>That data source was already the legacy one.</summary>
    AlreadyBound,

    /// <summary>A different data source is already the legacy one.</summary>
    Conflict,

    /// <summary>No data source has that id.</summary>
    Missing,
}
