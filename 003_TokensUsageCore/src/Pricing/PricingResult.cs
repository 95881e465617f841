using System.Collections.Generic;

namespace TokensUsage.Core.Pricing;

/// <summary>USD per million tokens, by cost component.</summary>
public sealed record RateSet(
    decimal Input,
    decimal Output,
    decimal CacheRead,
    decimal CacheWrite5m,
    decimal CacheWrite1h);

/// <summary>
/// USD per component after the multiplier. CacheWriteUnspecified is billed at the 5-minute write
/// rate, and the total is the sum of all seven.
/// </summary>
public sealed record CostComponents(
    decimal Input,
    decimal Output,
    decimal CacheRead,
    decimal CacheWrite5m,
    decimal CacheWrite1h,
    decimal CacheWriteUnspecified,
    decimal WebSearch);

/// <param name="Rates">The rates priced against; null for unpriced results.</param>
public sealed record CostResult(
    CostStatus Status,
    decimal? TotalUsd,
    CostComponents? Components,
    decimal Multiplier,
    string? RateKey,
    IReadOnlyList<string> Reasons,
    string TableVersion,
    RateSet? Rates = null);
