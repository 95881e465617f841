using System;
using System.Collections.Generic;
using System.Linq;
using TokensUsage.Core.Ingestion;

namespace TokensUsage.Core.Pricing;

/// <summary>
/// Converts a <see cref="UsageEvent"/> into a <see cref="CostResult"/>. Pure: no IO, no mutable state.
/// If no <see cref="ReferencePrices"/> are supplied, a miss in the curated table yields UNPRICED. With a
/// reference table (LiteLLM's), a miss is retried against it and, when the model is found there, the cost is
/// produced with <see cref="CostStatus.Estimated"/> confidence and the reason <c>litellm-reference</c>.
/// </summary>
public sealed class PricingCalculator
{
    private const decimal PerMillion = 1_000_000m;
    public const string ReferenceReason = "litellm-reference";

    private readonly PricingTable _table;
    private readonly ReferencePrices? _reference;

    public PricingCalculator(PricingTable table) : this(table, null) { }

    public PricingCalculator(PricingTable table, ReferencePrices? reference)
    {
        _table = table;
        _reference = reference;
    }

    public PricingCalculator() : this(PricingTable.Default) { }

    /// <summary>
    /// Calculator with the LiteLLM reference table loaded as fallback - the default for real usage. Officially
    /// priced events are unchanged; events the curated table does not price are looked up in the reference.
    /// </summary>
    public static PricingCalculator CreateWithReference() => new(PricingTable.Default, ReferencePrices.Default);

    public PricingTable Table => _table;

    /// <summary>The active reference table, or null when none is loaded.</summary>
    public ReferencePrices? Reference => _reference;

    public CostResult Calculate(UsageEvent e) => Calculate(e.Provider, e);

    /// <summary>Prices an event, falling back to the LiteLLM reference when the official table misses.</summary>
    public CostResult Calculate(string provider, UsageEvent e)
    {
        // Reference lookup runs only after the curated table misses on provider or model, so a
        // curated price always wins and a date collision or fast-unavailable result is never
        // replaced.
        var official = CalculateOfficial(provider, e);
        if (_reference is null || !IsReferenceCandidate(official))
            return official;
        // A reference miss keeps the official UNPRICED result, with its original reason.
        return CalculateReference(provider, e) ?? official;
    }

    /// <summary>Prices an event against the curated table only, with no reference fallback.</summary>
    public CostResult CalculateOfficial(UsageEvent e) => CalculateOfficial(e.Provider, e);

    public CostResult CalculateOfficial(string provider, UsageEvent e)
    {
        var version = _table.VersionFor(provider);
        var pricing = _table.Provider(provider);
        if (pricing is null)
            return Unpriced(version, "unknown-provider");

        var price = pricing.Find(e.Model, e.Timestamp, out var dateCollision);
        if (price is null)
            return Unpriced(version, dateCollision ? "no-price-for-date" : "unknown-model");

        return Compute(price, pricing, e, version, reference: false) ?? Unpriced(version, "fast-unavailable");
    }

    /// <summary>
    /// True when the curated table could not price the event for a model-identity reason, so a reference lookup
    /// is worth trying. A date collision is a genuine missing price for the period and is not retried.
    /// </summary>
    private static bool IsReferenceCandidate(CostResult official)
    {
        if (official.Status != CostStatus.Unpriced || official.Reasons.Count == 0)
            return false;
        // Only the first reason is checked; Unpriced always builds a single-reason list, so this
        // is the whole cause.
        return official.Reasons[0] is "unknown-provider" or "unknown-model";
    }

    private CostResult? CalculateReference(string provider, UsageEvent e)
    {
        var match = _reference!.Find(provider, e.Model);
        if (match is null)
            return null;

        // Compute returns null only for fast mode without a reference, and reference is true here,
        // so the result is never null.
        var cost = Compute(match.Price, pricing: null, e, _reference.Version, reference: true)!;
        var reasons = new List<string> { ReferenceReason };
        // Reference rows lacking a cache-read rate still price cache reads at whatever CacheRead
        // holds, so the estimate is flagged.
        if (!match.HasCacheRead && e.Tokens.CacheRead > 0)
            reasons.Add("cache-read-at-input-rate");
        reasons.AddRange(cost.Reasons);
        // Reference reasons come first, so a reader sees the source of the estimate before any
        // modifier caveats.
        return cost with { Status = CostStatus.Estimated, Reasons = reasons };
    }

    /// <summary>Prices an event against one price row and its provider (null for the reference table).</summary>
    private static CostResult? Compute(ModelPrice price, ProviderPricing? pricing, UsageEvent e, string version, bool reference)
    {
        var reasons = new List<string>();
        var tokens = e.Tokens;
        var baseKey = price.Id;

        RateSet rates;
        string rateKey;
        var fastRequested = string.Equals(e.Speed, "fast", StringComparison.OrdinalIgnoreCase);
        // Fast rates replace standard, peak and long-prompt rates entirely; the peak and tier
        // checks run only on the non-fast path.
        if (fastRequested && price.Fast is not null)
        {
            rates = price.Fast;
            rateKey = baseKey + "/fast";
        }
        else
        {
            // Earlier pricing snapshots do not price fast mode. This is a real missing price, not an
            // unrecognized request modifier, so it is not left to misleading cost reports.
            if (fastRequested && !reference)
                return null;
            if (fastRequested)
                reasons.Add("fast-not-in-reference");
            else if (!IsOneOf(e.Speed, "standard"))
                reasons.Add("speed-unrecognized");
            rates = price.Rates;
            rateKey = baseKey + "/standard";
            if (price.PeakRates is { } peak && pricing?.Peak is { } peakSchedule)
            {
                // The effective window depends on the local day (DST vs standard), so it is resolved from the
                // event's timestamp instead of one fixed UTC window that is only half right for half the year.
                if (peakSchedule.IsPeak(e.Timestamp))
                {
                    rates = peak;
                    rateKey = baseKey + "/peak";
                }
                else
                {
                    rateKey = baseKey + "/off-peak";
                }
            }
            // Cache reads and writes count toward prompt size, so a small fresh input with a large
            // cached prefix can still cross a tier.
            var promptSize = tokens.Input + tokens.CacheRead + tokens.CacheWrite;
            // Tiers are not ordered here; each crossed threshold overwrites the last, so the rows
            // must be listed ascending for the highest crossed tier to win. A tier also overrides
            // peak rates.
            foreach (var tier in price.Tiers)
            {
                // Strictly greater: a prompt of exactly the threshold stays on the lower rates.
                if (promptSize > tier.ThresholdTokens)
                {
                    rates = tier.Rates;
                    // Integer division labels the key in thousands, e.g. 200000 gives "over-200k"
                    // and 128500 gives "over-128k".
                    rateKey = $"{baseKey}/over-{tier.ThresholdTokens / 1000}k";
                }
            }
        }

        // inference_geo decides the multiplier: it only applies to models the provider says take it. The value
        // is recorded in Multiplier rather than as a reason - it is a pricing outcome, not a caveat. Reference
        // rows carry no modifier rules, so an inference_geo on them is ignored rather than guessed at.
        var multiplier = 1m;
        if (string.Equals(e.InferenceGeo, "us", StringComparison.OrdinalIgnoreCase))
        {
            // A US request on a model without the flag, or on a reference row, stays at 1 with no
            // reason added.
            if (price.UsMultiplierApplies && pricing is not null)
                multiplier = pricing.Modifiers.InferenceGeoUs;
        }
        else if (!IsOneOf(e.InferenceGeo, "global", "not_available"))
            reasons.Add("inference-geo-unrecognized");
        if (!IsOneOf(e.ServiceTier, "standard"))
            reasons.Add("service-tier-unrecognized");

        if (!price.HasCacheWrite)
        {
            if (tokens.CacheWrite > 0)
                reasons.Add("cache-write-not-priced");
        }
        else if (tokens.CacheWriteUnspecified > 0)
        {
            reasons.Add("cache-duration-unspecified");
        }

        var webSearch = 0m;
        if (e.WebSearchRequests > 0)
        {
            if (pricing?.Modifiers.WebSearchUsdPer1000 is { } perThousand)
                webSearch = e.WebSearchRequests * perThousand / 1000m;
            else
                reasons.Add("web-search-not-priced");
        }

        var components = new CostComponents(
            Cost(tokens.Input, rates.Input, multiplier),
            Cost(tokens.Output, rates.Output, multiplier),
            Cost(tokens.CacheRead, rates.CacheRead, multiplier),
            Cost(tokens.CacheWrite5m, rates.CacheWrite5m, multiplier),
            Cost(tokens.CacheWrite1h, rates.CacheWrite1h, multiplier),
            Cost(tokens.CacheWriteUnspecified, rates.CacheWrite5m, multiplier),
            webSearch);

        var total = components.Input + components.Output + components.CacheRead +
                    components.CacheWrite5m + components.CacheWrite1h +
                    components.CacheWriteUnspecified + components.WebSearch;

        // Any caveat downgrades the result; Priced means no reason was recorded.
        var status = reasons.Count == 0 ? CostStatus.Priced : CostStatus.Estimated;
        return new CostResult(status, total, components, multiplier, rateKey, reasons, version, rates);
    }

    private static CostResult Unpriced(string version, string reason) =>
        new(CostStatus.Unpriced, null, null, 1m, null, [reason], version);

    /// <summary>
    /// True when the field is absent or one of the allowed values (case-insensitive). Small lists here -
    /// these are wire enums, not user input.
    /// </summary>
    private static bool IsOneOf(string? value, params string?[] allowed) =>
        value is null || allowed.Any(a => string.Equals(value, a, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rates are per million tokens: 1500 tokens at 3 USD with multiplier 1.1 give 1500 * 3 /
    /// 1000000 * 1.1 = 0.00495 USD. Decimal keeps this exact.
    /// </summary>
    private static decimal Cost(long tokens, decimal ratePerMTok, decimal multiplier) =>
        tokens * ratePerMTok / PerMillion * multiplier;
}
