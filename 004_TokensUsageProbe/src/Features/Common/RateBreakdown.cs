using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;
using TokensUsage.Contracts;

namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// Money helpers shared by every data-serving path. All SUMs over usd_nanos / cost_nanos happen
/// inside SQLite (long → decimal is exact); this is only the final nanos → USD division — the
/// same exact decimal that PricingCalculator returns as TotalUsd for a single event.
/// </summary>
internal static class Money
{
    /// <summary>1 USD = one billion nanos; the unit cost_nanos is stored in.</summary>
    public static readonly decimal NanosPerUsd = 1_000_000_000m;

    /// <summary>
    /// Exact decimal division: 1,500,000,000 nanos give 1.5 USD.
    /// </summary>
    public static decimal FromNanos(long nanos) => nanos / NanosPerUsd;

    /// <summary>
    /// The one nanos rounding used wherever an amount is persisted (cost_nanos, usd_nanos) — the
    /// same rule CostCalculator applies to its own totals, so a value stored here is bit-identical to
    /// a recomputed one. Midpoints round away from zero.
    /// </summary>
    public static decimal RoundToNanos(decimal usd)
        => Math.Round(usd, 9, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Aggregation helpers for values that are not summed in SQL. Cost totals themselves are SQL
/// (long nanos, exact); what remains here is periods of differing granularity presented on
/// one chart plus breakdown percentages — set algebra over already-computed rows, never
/// re-pricing.
/// </summary>
internal static class TotalsMath
{
    /// <summary>Adds every counter of two totals.</summary>
    public static UsageTotals Plus(this UsageTotals a, UsageTotals b) => new(
        a.CostUsd + b.CostUsd,
        a.InputTokens + b.InputTokens,
        a.OutputTokens + b.OutputTokens,
        a.CacheReadTokens + b.CacheReadTokens,
        a.CacheWriteTokens + b.CacheWriteTokens,
        a.Requests + b.Requests,
        a.EstimatedRequests + b.EstimatedRequests,
        a.UnpricedRequests + b.UnpricedRequests);

    /// <summary>
    /// Sums the daily points that fall inside [from, to] into one totals value, with the cost
    /// re-snapped to a whole nanos figure (any fraction below a nano is truncated). Several
    /// callers chart day, month and year series on the same axis and need a matching total for
    /// each period, so this summation lives in one place rather than being repeated per chart.
    /// </summary>
    public static UsageTotals SumDays(
        IReadOnlyList<DailyPoint> series, DateOnly from, DateOnly to)
    {
        var summed = series.Where(p => p.Date >= from && p.Date <= to)
            .Aggregate(UsageTotals.Empty, (a, p) => a.Plus(p.Totals));
        // Multiplying back to nanos and truncating toward zero drops any sub-nano fraction; a sum
        // beyond long range throws.
        return summed with { CostUsd = Money.FromNanos(decimal.ToInt64(summed.CostUsd * Money.NanosPerUsd)) };
    }

    public static decimal ShareOf(decimal cost, decimal totalCost)
    {
        // A zero or negative total gives a share of 0 instead of dividing by it.
        return totalCost <= 0 ? 0 : cost / totalCost;
    }
}
