namespace TokensUsage.Probe.Storage;

/// <summary>
/// A budget (contract §4.4).
/// </summary>
public sealed record Budget(
    long Id,
    string Scope,
    string? ProjectPath,
    string Period,
    long LimitNanos,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);
