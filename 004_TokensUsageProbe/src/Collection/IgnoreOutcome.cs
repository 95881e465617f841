namespace TokensUsage.Probe.Collection;

/// <summary>Outcome of changing whether something is ignored.</summary>
internal enum IgnoreOutcome
{
    /// <summary>Nothing was found to change.</summary>
    NotFound,

    /// <summary>The state was changed.</summary>
    Changed,

    /// <summary>The state already matched.</summary>
    Unchanged,
}
