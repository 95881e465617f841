using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;
using TokensUsage.Contracts;
using CostStatus = TokensUsage.Contracts.CostStatus;

namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// Maps events to the shared contracts and recomputes their cost from the current price
/// table, so there is a single reference set of prices for the entire dashboard.
/// Recompute instead of re-scan: the scanner has already computed costs once during ingest,
/// and editing prices.tsv must be reflected without re-running it over hundreds of thousands of
/// lines.
/// </summary>
internal sealed class RequestMapper
{
    private readonly PricingCalculator _calculator;

    /// <summary>
    /// The reason a stored cost carries when it is the tool's own statement of what the account was
    /// billed rather than a figure we computed: the tool reported it, and for a plan-covered model that
    /// figure is zero. It is deliberately not one of the CostCalculator codes the UI knows how to
    /// translate (cost-calculator.ts), so the renderer falls back to the literal code, which reads
    /// plainly.
    /// </summary>
    public const string ToolReportedCostReason = "tool-reported-cost";

    public RequestMapper(PricingCalculator calculator) => _calculator = calculator;

    /// <summary>
    /// The event's classification as stored: how the cost was established (usage_events.cost_status)
    /// plus whether a price existed at all. Used for the reason carried by CostDetail and the
    /// request flags.
    /// </summary>
    public static CostStatus StatusOf(EventRow row) => StatusOf(row.CostNanos, row.CostStatus);

    public static CostStatus StatusOf(long? costNanos, string? costStatus)
    {
        // Stored null cost means unpriced whatever the status says; "unpriced" is matched
        // case-insensitively, like "exact".
        if (costNanos is null || string.Equals(costStatus, "unpriced", StringComparison.OrdinalIgnoreCase))
            return CostStatus.Unpriced;

        // Any status that is neither "exact" nor "unpriced", including null, counts as estimated.
        return string.Equals(costStatus, "exact", StringComparison.OrdinalIgnoreCase)
            ? CostStatus.Priced
            : CostStatus.Estimated;
    }

    /// <summary>
    /// Everything the dashboard needs to know about an event, computed once — this single
    /// Calculate call per event drives cost, breakdown and every flag.
    /// </summary>
    public Classified Classify(EventRow row)
    {
        var e = row.ToUsageEvent();
        // Reference rows are priced against the reference rates and all others against the
        // official table; Recalculate repeats the same choice so a baseline is graded on the same
        // rates as the row itself.
        var cost = IsReference(row) ? _calculator.Calculate(e) : _calculator.CalculateOfficial(e);

        return new Classified(
            row,
            cost,
            OneHour: row.CacheWrite1hTokens > 0,
            Fast: string.Equals(row.Speed, "fast", StringComparison.OrdinalIgnoreCase),
            HaikuOver100k: !IsReference(row) && cost.RateKey?.EndsWith("/over-100k", StringComparison.Ordinal) == true);
    }

    public static bool IsReference(EventRow row)
        => ReferencePrices.IsReferenceVersion(row.PricingVersion);

    public RequestItem ToItem(Classified c)
    {
        var row = c.Row;
        var status = StatusOf(row);
        var flags = new List<RequestFlag>();
        if (c.OneHour)
            flags.Add(RequestFlag.CacheWrite1h);
        if (c.Fast)
            flags.Add(RequestFlag.FastMode);
        if (c.HaikuOver100k)
            flags.Add(RequestFlag.HaikuOver100k);
        if (status == CostStatus.Estimated)
            flags.Add(RequestFlag.Estimated);
        // Reference-cost and no-price are exclusive: an unpriced reference row shows only the
        // no-price flag.
        if (status != CostStatus.Unpriced && IsReference(row))
            flags.Add(RequestFlag.Reference);
        if (status == CostStatus.Unpriced)
            flags.Add(RequestFlag.Unpriced);

        return new RequestItem(
            row.Source,
            row.EventKey,
            row.Timestamp,
            row.SessionId,
            row.ProjectPath,
            Names.ProjectName(row.ProjectPath),
            row.GitBranch,
            row.Model,
            row.Speed,
            row.Effort,
            row.IsSidechain != 0,
            row.AgentId,
            row.AttributionAgent,
            row.InputTokens,
            row.OutputTokens,
            row.CacheReadTokens,
            row.CacheWrite5mTokens,
            row.CacheWrite1hTokens,
            row.CacheWriteUnspecifiedTokens,
            checked((int)row.WebSearchRequests),
            status == CostStatus.Unpriced ? null : Money.FromNanos(row.CostNanos!.Value),
            status,
            flags);
    }

    public RequestItem ToItem(EventRow row) => ToItem(Classify(row));

    /// <summary>
    /// Builds the drawer breakdown from the component values the calculator produced for the
    /// event — each component matches one of the event's token fields. Components whose
    /// rate is unknown carry rate 0 and the calculator's reason in the response.
    /// </summary>
    public CostDetail ToDetail(Classified c)
    {
        var cost = c.Cost;
        var tableVersion = cost.TableVersion;
        if (cost.Components is null)
        {
            // A tool-reported cost has no components because the tool never gave a token
            // breakdown to price from, so ToUsageEvent() is all zeros and the calculator
            // reports ZeroTokens — true of the absence of pricing, but it contradicts the
            // flag already on the row ("costed by Claude Code · added to the totals").
            // Present it as tool-reported instead: the amount is the dialog's explanation,
            // and the reason code stays on the wire for anyone calling the API directly.
            if (StatusOf(c.Row) == CostStatus.Estimated && c.Row.CostNanos is long toolCost)
            {
                return new CostDetail(
                    [],
                    Money.FromNanos(toolCost),
                    CostStatus.Estimated,
                    cost.Multiplier,
                    null,
                    [..cost.Reasons, ToolReportedCostReason],
                    tableVersion);
            }

            return new CostDetail(
                [],
                null,
                CostStatus.Unpriced,
                cost.Multiplier,
                null,
                cost.Reasons,
                tableVersion);
        }

        var row = c.Row;
        var rates = cost.Rates;
        // The rate shown is the rate-set value times the event's multiplier, as the calculator applies it.
        var multiplier = cost.Multiplier;
        var components = new List<CostComponent>();

        static void Add(string name, long quantity, decimal? rate, decimal amount,
            List<CostComponent> dest, decimal m)
        {
            // Components with zero tokens are left out of the breakdown; an unknown rate shows as
            // 0 while the amount stays the calculator's.
            if (quantity > 0)
                dest.Add(new CostComponent(name, quantity, (rate ?? 0) * m, amount));
        }

        Add("input", row.InputTokens, rates?.Input, cost.Components.Input, components, multiplier);
        Add("output", row.OutputTokens, rates?.Output, cost.Components.Output, components, multiplier);
        Add("cache-read", row.CacheReadTokens, rates?.CacheRead, cost.Components.CacheRead, components, multiplier);
        Add("cache-write-5m", row.CacheWrite5mTokens, rates?.CacheWrite5m, cost.Components.CacheWrite5m,
            components, multiplier);
        Add("cache-write-1h", row.CacheWrite1hTokens, rates?.CacheWrite1h, cost.Components.CacheWrite1h,
            components, multiplier);
        // Unspecified cache writes are shown at the five-minute write rate, matching the HaikuOver100k
        // baseline below.
        Add("cache-write-unspecified", row.CacheWriteUnspecifiedTokens, rates?.CacheWrite5m,
            cost.Components.CacheWriteUnspecified, components, multiplier);

        if (row.WebSearchRequests > 0)
        {
            components.Add(new CostComponent(
                "web-search",
                row.WebSearchRequests,
                ModifiersOf(row.Provider)?.WebSearchUsdPer1000 ?? 0,
                cost.Components.WebSearch));
        }

        // Any core status other than Priced or Estimated maps to Unpriced.
        var status = cost.Status switch
        {
            Core.Pricing.CostStatus.Priced => CostStatus.Priced,
            Core.Pricing.CostStatus.Estimated => CostStatus.Estimated,
            _ => CostStatus.Unpriced,
        };

        return new CostDetail(components, cost.TotalUsd, status, multiplier, cost.RateKey, cost.Reasons, tableVersion);
    }

    /// <summary>
    /// The same event priced under its counterfactual — what the modified line represents. Null when
    /// the row has no price to grade; 0 on a plan-covered row is a real baseline and stays.
    /// For the fast-mode condition the event is recalculated under the standard speed, so turning
    /// the toggle off shows the saving.
    /// For the 1-hour-cache condition the event's 1-hour cache writes are recalculated as
    /// five-minute writes.
    ///
    /// The tiered condition reprices the event at the model's base rates, without any tier's,
    /// times the event's own multiplier; models without tiers have no baseline.
    /// </summary>
    public decimal? Baseline(Classified c, ExpensiveFilter condition)
    {
        // Checks the recomputed cost, not the stored status, so a row that now has no price has no
        // baseline.
        if (c.Cost.Status == Core.Pricing.CostStatus.Unpriced)
            return null;

        // Totals are rounded to whole nanos with the same rule used for persisted amounts, so the
        // baseline compares cleanly with stored costs.
        decimal? Total(CostResult r) => r.TotalUsd is { } usd ? Money.RoundToNanos(usd) : null;

        var e = c.Row.ToUsageEvent();
        switch (condition)
        {
            case ExpensiveFilter.CacheWrite1h:
                return Total(Recalculate(c, e with
                {
                    Tokens = e.Tokens with
                    {
                        CacheWrite5m = e.Tokens.CacheWrite5m + e.Tokens.CacheWrite1h,
                        CacheWrite1h = 0,
                    },
                }));

            case ExpensiveFilter.FastMode:
                return Total(Recalculate(c, e with { Speed = "standard" }));

            case ExpensiveFilter.HaikuOver100k:
                // A model missing from the table, or one with no tiers, has no tiered baseline.
                var model = _calculator.Table.Find(e.Provider, e.Model, e.Timestamp, out _);
                if (model is null || model.Tiers.Count == 0)
                    return null;

                var rates = model.Rates;
                var tokens = e.Tokens;
                var multiplier = c.Cost.Multiplier;
                // Rates are per million tokens: 2,000,000 input tokens at rate 3 with multiplier 1
                // give 6 USD.
                var baseline = (tokens.Input * rates.Input + tokens.Output * rates.Output
                    + tokens.CacheRead * rates.CacheRead + tokens.CacheWrite5m * rates.CacheWrite5m
                    + tokens.CacheWrite1h * rates.CacheWrite1h
                    + tokens.CacheWriteUnspecified * rates.CacheWrite5m)
                    / PerMillion * multiplier;
                // Web search is added after the multiplier: 4 requests at 10 per 1000 add 0.04
                // USD.
                var baselineUsd = baseline + e.WebSearchRequests
                    * (ModifiersOf(e.Provider)?.WebSearchUsdPer1000 ?? 0) / 1000m;
                return Money.RoundToNanos(baselineUsd);

            default:
                return null;
        }
    }

    /// <summary>
    /// Re-prices one event under a counterfactual: reference rows against the reference rates,
    /// all others against the official table.
    /// </summary>
    private CostResult Recalculate(Classified c, UsageEvent e)
        => IsReference(c.Row)
            ? _calculator.Calculate(e)
            : _calculator.CalculateOfficial(e);

    /// <summary>
    /// The provider's modifier block — the single source of the web-search price for both the
    /// drawer (ToDetail) and the counterfactual (Baseline), so the two agree.
    /// </summary>
    private PricingModifiers? ModifiersOf(string provider)
        => _calculator.Table.Provider(provider)?.Modifiers;

    /// <summary>
    /// NanosPerUsd / 1000 is 1,000,000, the token count that the table rates are quoted per.
    /// </summary>
    private static readonly decimal PerMillion = Money.NanosPerUsd / 1000;
}
