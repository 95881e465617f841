using TokensUsage.Contracts;

namespace TokensUsage.Probe.Features.Limits;

/// <summary>
/// The limits arithmetic — pure functions so the rounding, the floors and the projection
/// stay provable at boundaries. The block burn rate is block spend divided by elapsed
/// hours; the week meter is the per-day average since the week started, projected forward
/// to the reset. Both divide only after the corresponding floor, so elapsed zero can never
/// produce an infinite figure.
/// </summary>
internal static class LimitsMath
{
    /// <summary>Minimum elapsed time used for the block burn rate.</summary>
    public static readonly TimeSpan MinBlockElapsed = TimeSpan.FromMinutes(15);

    /// <summary>Day floor for the week projection.</summary>
    public static readonly TimeSpan MinWeekElapsed = TimeSpan.FromDays(1);

    /// <summary>Block spend and token burn rate per hour.</summary>
    public static (decimal CostPerHour, long TokensPerHour) BlockRate(UsageTotals totals, TimeSpan elapsed)
    {
        // The elapsed time is floored at 15 minutes. Spending $1 after 1 minute therefore reads as
        // $4/h, not $60/h.
        var hours = (decimal)Max(elapsed, MinBlockElapsed).TotalHours;
        return (totals.CostUsd / hours, Round(totals.TotalTokens / hours));
    }

    /// <summary>Per-day averages since the week started, projected to the reset as a gauge.</summary>
    public static WeekMeter Meter(UsageTotals totals, WeekWindow window, DateTimeOffset now)
    {
        // The elapsed time is floored at one day. For example, $3 spent after 6 hours gives $3/day
        // rather than $12/day.
        var days = (decimal)Max(now - window.Start, MinWeekElapsed).TotalDays;
        var costPerDay = totals.CostUsd / days;
        var tokensPerDay = totals.TotalTokens / days;

        if (window.NextReset is not { } reset)
        {
            // Without a known reset time, the meter has averages but no projection.
            return new WeekMeter(totals, costPerDay, Round(tokensPerDay), ProjectedCostUsd: null, ProjectedTokens: null);
        }

        // Once the reset time has passed, the remaining time clamps to zero, so the projection
        // equals the current totals.
        var remainingDays = (decimal)Max(reset - now, TimeSpan.Zero).TotalDays;
        return new WeekMeter(
            totals,
            costPerDay,
            Round(tokensPerDay),
            totals.CostUsd + (costPerDay * remainingDays),
            Round(totals.TotalTokens + (tokensPerDay * remainingDays)));
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3 rather than the banker's 2.
    /// </summary>
    private static long Round(decimal value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);
}
