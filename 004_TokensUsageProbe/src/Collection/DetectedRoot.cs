namespace TokensUsage.Probe.Collection;

/// <summary>
/// A root detected as holding readable local history, paired with the origin asserting it.
/// </summary>
public sealed record DetectedRoot(string RootPath, TokensUsage.Contracts.DataSourceOrigin Origin);
