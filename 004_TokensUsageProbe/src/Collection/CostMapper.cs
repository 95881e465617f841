using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Adapts pricing results to the storage contract at the ingestion boundary.
/// </summary>
public static class CostMapper
{
    /// <summary>Nanodollars per US dollar.</summary>
    private const decimal NanosPerUsd = 1_000_000_000m;

    /// <summary>
    /// Largest value stored: 9,000,000,000 USD, to match the v2 schema.
    /// Larger values are not representable and collapse to NULL with status
    /// `unpriced` rather than being clamped.
    /// </summary>
    private const decimal MaximumUsdInNanos = 9_000_000_000m;

    /// <summary>
    /// Status strings are stored as they are, so renaming one changes persisted data.
    /// </summary>
    public const string StatusExact = "exact";
    public const string StatusEstimated = "estimated";
    public const string StatusUnpriced = "unpriced";

    /// <summary>
    /// Calculates cost for one event as required for local ingestion. A
    /// provider-reported cost wins over any figure computed from a stale table,
    /// and is kept rather than repriced if the table lost its rate.
    /// </summary>
    public static StoredCost ForEvent(PricingCalculator calculator, UsageEvent e)
    {
        ArgumentNullException.ThrowIfNull(calculator);
        ArgumentNullException.ThrowIfNull(e);

        CostResult official = calculator.CalculateOfficial(e);
        // Any official result, exact or estimated, wins; only an unpriced official result falls
        // through to the reported cost.
        if (official.Status != CostStatus.Unpriced) return ToStoredCost(official);

        // Reported costs above one million USD are not trusted and fall through to the general
        // calculator.
        if (e.ReportedCostUsd is { } reported && reported <= 1_000_000m
            && ToNanos(reported) is { } nanos)
        {
            // A reported cost is always stored as estimated, tagged with the official table
            // version.
            return new StoredCost(nanos, StatusEstimated, official.TableVersion);
        }

        return ToStoredCost(calculator.Calculate(e));
    }

    public static StoredCost ToStoredCost(CostResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        long? nanos = result.TotalUsd is { } value ? ToNanos(value) : null;

        // A priced result holding no cost means the value could not be
        // represented. Record it as `unpriced` rather than claiming a
        // calculation that produced nothing.
        if (result.TotalUsd is not null && nanos is null)
            return new StoredCost(null, StatusUnpriced, result.TableVersion);

        string status = result.Status switch
        {
            CostStatus.Priced => StatusExact,
            CostStatus.Estimated => StatusEstimated,
            _ => StatusUnpriced
        };
        return new StoredCost(nanos, status, result.TableVersion);
    }

    /// <summary>
    /// Converts USD to nanodollars using decimal arithmetic with round-half-away
    /// rounding, as the v2 schema requires. Returns null when the value is not
    /// representable.
    /// </summary>
    private static long? ToNanos(decimal usd)
    {
        // Negative values are rejected too. The upper bound keeps usd * 1e9 within both decimal
        // and long: 9e9 USD is 9e18 nanos, just under long.MaxValue (about 9.22e18).
        if (usd is < 0 or > MaximumUsdInNanos) return null;

        // For example, 0.0000000025 USD becomes 2.5 nanos, which rounds to 3.
        decimal nanos = decimal.Round(usd * NanosPerUsd, 0, MidpointRounding.AwayFromZero);
        return (long)nanos;
    }
}
