/*
 * Builds the pricing response from the loaded pricing table. Each provider is converted into its
 * models active now plus those scheduled for a later UTC day, and each model is expanded into one
 * rate row per variant. The top-level fields describe the "anthropic" provider, or the table's
 * first provider when that name is absent. They sit alongside the unpriced models seen under the
 * resolved selection and the reference price metadata.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Core.Pricing;
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Pricing;

internal static class PricingEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/pricing", GetAsync);
    }

    private static async Task<IResult> GetAsync(
        PricingTable table,
        ReferencePrices reference,
        TimeProvider clock,
        UsageQueries queries,
        DataSourceResolver sources,
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        CancellationToken ct)
    {
        var selection = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (selection.Error is { } error)
        {
            return error;
        }

        // One instant is read here and used for every ActiveAt check and date comparison, so all
        // providers are judged at the same moment.
        var now = clock.GetUtcNow();
        var providers = table.Providers.Select(p => ToProvider(p, now)).ToList();
        var anthropic = table.Provider("anthropic") ?? table.Providers[0];
        // The match exists because providers was built from this same table.
        var anthropicProvider = providers.First(p => p.Provider == anthropic.Provider);

        var active = anthropic.ActiveAt(now);

        // The response's ValidFrom is the latest ValidFrom among the models active now, or
        // CheckedOn when none is active. For example, active models from two dates give the later
        // date.
        var nextCheck = active.Count == 0 ? anthropic.CheckedOn : active.Max(m => m.ValidFrom);

        // WebSearchPer1000Usd becomes 0 when the modifier is absent, and the reference name is
        // fixed text.
        return TypedResults.Ok(new PricingResponse(
            Version: anthropic.Version,
            CheckedOn: anthropic.CheckedOn,
            SourceUrl: anthropic.Source,
            ValidFrom: nextCheck,
            Models: anthropicProvider.Models,
            InferenceGeoUsMultiplier: anthropic.Modifiers.InferenceGeoUs,
            WebSearchPer1000Usd: anthropic.Modifiers.WebSearchUsdPer1000 ?? 0,
            UnpricedModels: await queries.GetUnpricedModelsAsync(selection.Filter, ct),
            Providers: providers,
            Reference: new PricingReferenceInfo(
                Name: "LiteLLM",
                Version: reference.Version,
                Sha: reference.Sha,
                SnapshotDate: reference.CommitDate,
                SourceUrl: reference.Source,
                License: reference.License,
                ModelCount: reference.ModelCount)));
    }

    // Day names indexed Monday(0)–Sunday(6); DayOfWeek.Sunday (0) maps to index 6.
    private static readonly string[] DayNames = ["MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN"];

    /// <summary>
    /// A model whose ValidFrom equals today's UTC date is not upcoming, because only strictly later
    /// dates qualify. Upcoming rows are ordered by ValidFrom, then by ordinal Id.
    /// </summary>
    private static PricingProvider ToProvider(ProviderPricing pricing, DateTimeOffset now)
    {
        // Active entries first, then upcoming ones sorted by validFrom/id.
        var models = new List<ModelRate>();
        foreach (var price in pricing.ActiveAt(now))
        {
            models.AddRange(Variants(price, false));
        }

        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var upcoming = new List<ModelRate>();
        foreach (var price in pricing.Models.Where(m => m.ValidFrom > today).OrderBy(m => m.ValidFrom).ThenBy(m => m.Id, StringComparer.Ordinal))
        {
            upcoming.AddRange(Variants(price, true));
        }

        return new PricingProvider(
            Provider: pricing.Provider,
            Version: pricing.Version,
            CheckedOn: pricing.CheckedOn,
            SourceUrl: pricing.Source,
            Models: models,
            Scheduled: upcoming,
            Peak: ToPeak(pricing.Peak));
    }

    /// <summary>
    /// Tiered prices come first: the base rates are labelled with the first threshold, followed by
    /// one "over" row per tier. For example, a single tier at 200000 gives "up-to-200k" and
    /// "over-200k". Integer division truncates, so 128500 becomes "128k". Without tiers, peak rates
    /// give a "peak" row then an "off-peak" row with the base rates. A "fast" row is appended in
    /// every case that has fast rates.
    /// </summary>
    private static IEnumerable<ModelRate> Variants(ModelPrice price, bool withValidFrom)
    {
        if (price.Tiers.Count > 0)
        {
            yield return Rate(price, $"up-to-{price.Tiers[0].ThresholdTokens / 1000}k", price.Rates, withValidFrom);
            foreach (var tier in price.Tiers)
            {
                yield return Rate(price, $"over-{tier.ThresholdTokens / 1000}k", tier.Rates, withValidFrom);
            }
        }
        else if (price.PeakRates is { } peak)
        {
            yield return Rate(price, "peak", peak, withValidFrom);
            yield return Rate(price, "off-peak", price.Rates, withValidFrom);
        }
        else
        {
            yield return Rate(price, "standard", price.Rates, withValidFrom);
        }

        if (price.Fast is { } fast)
        {
            yield return Rate(price, "fast", fast, withValidFrom);
        }
    }

    /// <summary>
    /// Empty aliases become null, and ValidFrom is filled only for scheduled rows.
    /// </summary>
    private static ModelRate Rate(ModelPrice price, string variant, RateSet r, bool withValidFrom)
        => new(
            Model: price.Id,
            Variant: variant,
            InputPerMTok: r.Input,
            OutputPerMTok: r.Output,
            CacheReadPerMTok: r.CacheRead,
            CacheWrite5mPerMTok: r.CacheWrite5m,
            CacheWrite1hPerMTok: r.CacheWrite1h,
            Aliases: price.Aliases.Count == 0 ? null : price.Aliases,
            Note: price.Note,
            CacheWritePriced: price.HasCacheWrite,
            ValidFrom: withValidFrom ? price.ValidFrom : null,
            NeedsVerification: price.NeedsVerification);

    private static PricingPeak? ToPeak(PeakSchedule? peak)
    {
        if (peak is null)
        {
            return null;
        }

        // ((int)d + 6) % 7 shifts the week to start on Monday: Sunday (0) becomes 6 and Monday (1)
        // becomes 0. That index both sorts the days and selects their names. Window times use
        // invariant HH:mm formatting.
        return new PricingPeak(
            Days: peak.Days.OrderBy(d => ((int)d + 6) % 7).Select(d => DayNames[((int)d + 6) % 7]).ToList(),
            WindowsUtc: peak.Windows.Select(w => new PricingPeakWindow(
                w.From.ToString("HH:mm", CultureInfo.InvariantCulture),
                w.To.ToString("HH:mm", CultureInfo.InvariantCulture))).ToList());
    }
}
