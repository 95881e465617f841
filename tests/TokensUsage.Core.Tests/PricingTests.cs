/*
 * Checks the pricing layer. Embedded provider cards and the reference list must load, and
 * PricingCalculator must turn an event's tokens, speed, region, web searches and time into a cost
 * with a status, rate key and reasons. ProviderPricing.Parse must refuse malformed cards with a
 * PricingException naming the broken rule. Two helpers build events, filling every field a test
 * does not vary with fixed values. The parsing theory starts from one valid card assembled from
 * string fragments and changes a single piece per case, so each failure can come only from that
 * piece.
 */
using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;

namespace TokensUsage.Core.Tests;

public class PricingTests
{
    /// <summary>
    /// Official prices only from the embedded provider tables. WithReference also falls back to the
    /// reference list and marks those costs as estimated.
    /// </summary>
    private static readonly PricingCalculator Official = new(PricingTable.Default);
    private static readonly PricingCalculator WithReference = PricingCalculator.CreateWithReference();

    /// <summary>
    /// The event's total is tokens.Total. Between tests only provider, model, tokens, speed,
    /// region, search count and timestamp vary.
    /// </summary>
    private static UsageEvent Event(string provider, string model, TokenCounts tokens, string speed = "standard",
        string geo = "global", int webSearches = 0, string at = "2026-03-01T12:00:00Z") =>
        new("test", "key", tokens.Total, DateTimeOffset.Parse(at), "session", "request", model, tokens, speed,
            "standard", geo, webSearches, "", "", "", false, "", "", "", null, provider);

    /// <summary>
    /// Cache fields default to zero, and the last two fields are fixed at 0 and null for every
    /// test.
    /// </summary>
    private static TokenCounts Tokens(long input, long output, long cacheRead = 0, long write5m = 0, long write1h = 0) =>
        new(input, output, cacheRead, write5m, write1h, 0, null);

    [Fact]
    public void EmbeddedTablesLoad()
    {
        // The provider cards appear in this order, and the reference list keeps six models with
        // none discarded.
        Assert.Equal(["anthropic", "google", "openai", "openai-codex"],
            PricingTable.Default.Providers.Select(p => p.Provider));
        Assert.Equal(6, ReferencePrices.Default.ModelCount);
        Assert.Equal(0, ReferencePrices.Default.DiscardedCount);
    }

    [Fact]
    public void ClaudeCacheWritesAndWebSearchAreBilledAtTheirRates()
    {
        var cost = Official.Calculate(Event("anthropic", "claude-sonnet-4-5-20250929",
            Tokens(1000, 2000, cacheRead: 10000, write5m: 4000, write1h: 3000), webSearches: 2));

        Assert.Equal(CostStatus.Priced, cost.Status);
        // The dated model id is priced under a rate key without the date suffix.
        Assert.Equal("claude-sonnet-4-5/standard", cost.RateKey);
        // 1000*3 + 2000*15 + 10000*0.3 + 4000*3.75 + 3000*6 per million, plus 2 searches at $10/1000.
        Assert.Equal(0.089m, cost.TotalUsd);
    }

    [Theory]
    [InlineData("openai", "gpt-5-codex", 700, 300, 500, "0.0059125")]          // Codex
    [InlineData("openai-codex", "gpt-5.2-codex", 2000, 8000, 1000, "0.0189")]  // Pi
    [InlineData("google", "gemini-2.5-flash", 1000, 0, 1000, "0.0028")]        // Pi
    public void PlainEventsArePricedFromTheirProviderTable(string provider, string model, long input, long cacheRead,
        long output, string expected)
    {
        // The data rows list cache read before output, so they are swapped into the order Tokens
        // takes.
        var cost = Official.Calculate(Event(provider, model, Tokens(input, output, cacheRead)));

        Assert.Equal(CostStatus.Priced, cost.Status);
        Assert.Equal(decimal.Parse(expected), cost.TotalUsd);
    }

    /// <summary>
    /// The tier is chosen from input plus cache read. 150000 + 60000 = 210000 passes 200000 and
    /// takes the over-200k rates. Exactly 200000 stays standard (200000 × 3 per million = 0.6), so
    /// the threshold is strictly above. Gemini's 250000 input crosses it alone.
    /// </summary>
    [Theory]
    [InlineData("anthropic", "claude-sonnet-4-5", 150000, 60000, 1000, "0.9585", "claude-sonnet-4-5/over-200k")]
    [InlineData("anthropic", "claude-sonnet-4-5", 200000, 0, 0, "0.6", "claude-sonnet-4-5/standard")]
    [InlineData("google", "gemini-2.5-pro", 250000, 0, 1000, "0.64", "gemini-2.5-pro/over-200k")]
    public void PromptAboveTheTierThresholdTakesTheTierRates(string provider, string model, long input, long cacheRead,
        long output, string expected, string rateKey)
    {
        var cost = Official.Calculate(Event(provider, model, Tokens(input, output, cacheRead)));

        Assert.Equal(decimal.Parse(expected), cost.TotalUsd);
        Assert.Equal(rateKey, cost.RateKey);
    }

    [Fact]
    public void FastModeUsesFastRatesAndIsUnpricedWhereTheModelHasNone()
    {
        var fast = Official.Calculate(Event("anthropic", "claude-opus-4-6", Tokens(1000, 1000), speed: "fast"));
        Assert.Equal("claude-opus-4-6/fast", fast.RateKey);
        Assert.Equal(0.18m, fast.TotalUsd);

        // A model whose card has no fast rates does not fall back to standard rates; it stays
        // unpriced with a single reason.
        var none = Official.Calculate(Event("anthropic", "claude-opus-4-5", Tokens(1000, 1000), speed: "fast"));
        Assert.Equal(CostStatus.Unpriced, none.Status);
        Assert.Equal(["fast-unavailable"], none.Reasons);
    }

    /// <summary>
    /// The multiplier scales the whole cost. For claude-opus-4-6, 100000 input at 5 per million is
    /// 0.5, and × 1.1 gives 0.55. claude-sonnet-4-5 keeps multiplier 1: 100000 × 3 per million =
    /// 0.3.
    /// </summary>
    [Theory]
    [InlineData("claude-opus-4-6", "1.1", "0.55")]
    [InlineData("claude-sonnet-4-5", "1", "0.3")]
    public void UsOnlyInferenceMultipliesOnlyModelsThatTakeIt(string model, string multiplier, string expected)
    {
        var cost = Official.Calculate(Event("anthropic", model, Tokens(100_000, 0), geo: "us"));

        Assert.Equal(decimal.Parse(multiplier), cost.Multiplier);
        Assert.Equal(decimal.Parse(expected), cost.TotalUsd);
    }

    [Theory]
    [InlineData("anthropic", "claude-3-7-sonnet-20250219")] // known provider, unknown model
    [InlineData("xai", "grok-4")]                           // unknown provider
    public void ReferenceFallbackIsMarkedEstimated(string provider, string model)
    {
        // An unknown model of a known provider and an unknown provider both fall through to the
        // reference list. There, one million input plus one million output tokens cost 18, and the
        // cost carries the reference table's version string.
        var cost = WithReference.Calculate(Event(provider, model, Tokens(1_000_000, 1_000_000)));

        Assert.Equal(CostStatus.Estimated, cost.Status);
        Assert.Equal(PricingCalculator.ReferenceReason, cost.Reasons[0]);
        Assert.Equal("litellm@0000000", cost.TableVersion);
        Assert.Equal(18m, cost.TotalUsd);
    }

    /// <summary>
    /// These stay unpriced even with the reference fallback, and the total is null rather than
    /// zero. Either the model or provider is in neither source, or the event time lies outside
    /// every validity window the model has.
    /// </summary>
    [Theory]
    [InlineData("anthropic", "claude-nonexistent-9", "2026-03-01T00:00:00Z", "unknown-model")]
    [InlineData("mistral", "devstral-9", "2026-03-01T00:00:00Z", "unknown-provider")]
    [InlineData("anthropic", "claude-opus-4-6", "2025-01-01T00:00:00Z", "no-price-for-date")]
    public void ModelWithoutAPriceStaysUnpriced(string provider, string model, string at, string reason)
    {
        var cost = WithReference.Calculate(Event(provider, model, Tokens(10, 10), at: at));

        Assert.Equal(CostStatus.Unpriced, cost.Status);
        Assert.Null(cost.TotalUsd);
        Assert.Equal([reason], cost.Reasons);
    }

    /// <summary>
    /// Head holds the required top-level fields, Rates the smallest valid rate set, and Peak a
    /// valid Monday 09:00 to 17:00 UTC schedule that the cases below corrupt.
    /// </summary>
    private const string Head = "\"provider\":\"acme\",\"version\":\"1\",\"source\":\"s\",\"checked_on\":\"2026-01-01\",";
    private const string Rates = "\"rates\":{\"input\":1,\"output\":2}";
    private const string Peak = "\"peak_schedule\":{\"days\":[\"mon\"],\"windows_utc\":[{\"from\":\"09:00\",\"to\":\"17:00\"}]},";

    /// <summary>
    /// With no models argument, Card emits one model "m" with any extra fields placed before its
    /// rates. A non-empty models string replaces the whole array.
    /// </summary>
    private static string Card(string model = "", string head = Head, string models = "") =>
        "{" + head + "\"models\":[" + (models.Length > 0 ? models
            : "{\"id\":\"m\",\"valid_from\":\"2026-01-01\"," + (model.Length > 0 ? model + "," : "") + Rates + "}") + "]}";

    private static string Model(string id, string extra = "") =>
        "{\"id\":\"" + id + "\",\"valid_from\":\"2026-01-01\"," + extra + Rates + "}";

    /// <summary>
    /// Each row pairs a card that breaks one rule with a fragment the exception message must
    /// contain. Examples are an upper-case provider, checked_on in another date format, a repeated
    /// or capitalised weekday, overlapping peak windows, tiers not strictly ascending, peak rates
    /// combined with tiers, overlapping validity for one id, and an alias equal to an id.
    /// </summary>
    public static TheoryData<string, string> BrokenCards => new()
    {
        { "null", "empty" },
        { "{", "Invalid pricing JSON" },
        { Card(head: Head.Replace("acme", "Acme")), "'provider'" },
        { Card(head: Head.Replace("\"version\":\"1\",", "")), "'version'" },
        { Card(head: Head.Replace("\"source\":\"s\",", "")), "'source'" },
        { Card(head: Head.Replace("2026-01-01", "01/01/2026")), "'checked_on'" },
        { Card(head: Head + "\"modifiers\":{\"inference_geo_us\":0},"), "inference_geo_us" },
        { Card(head: Head + "\"modifiers\":{\"web_search_usd_per_1000\":-1},"), "web_search_usd_per_1000" },
        { Card(head: Head + Peak.Replace("\"mon\"", "")), "'days'" },
        { Card(head: Head + Peak.Replace("\"mon\"", "\"Mon\"")), "unknown day" },
        { Card(head: Head + Peak.Replace("\"mon\"", "\"mon\",\"mon\"")), "repeated" },
        { Card(head: Head + Peak.Replace("{\"from\":\"09:00\",\"to\":\"17:00\"}", "")), "'windows_utc'" },
        { Card(head: Head + Peak.Replace("09:00", "9:00")), "HH:mm" },
        { Card(head: Head + Peak.Replace("17:00", "08:00")), "must end after" },
        { Card(head: Head + Peak.Replace("}]", "},{\"from\":\"10:00\",\"to\":\"11:00\"}]")), "overlap" },
        { Card(models: "{" + Rates + "}"), "no 'id'" },
        { Card("\"long_prompt\":{}"), "long_prompt" },
        { Card(models: "{\"id\":\"m\"," + Rates + "}"), "valid_from" },
        { Card("\"valid_to\":\"2026-01-01\""), "not after valid_from" },
        { Card("\"us_multiplier\":true"), "inference_geo_us" },
        { Card(models: "{\"id\":\"m\",\"valid_from\":\"2026-01-01\"}"), "m.rates' is missing" },
        { Card(models: Model("m").Replace("\"input\":1,", "")), "m.rates.input" },
        { Card(models: Model("m").Replace("\"output\":2", "\"output\":-2")), "m.rates.output" },
        { Card(models: Model("m").Replace("\"output\":2", "\"output\":2,\"cache_write_5m\":1")), "or neither" },
        { Card("\"fast\":{\"input\":1,\"output\":2,\"cache_write_5m\":1,\"cache_write_1h\":2}"), "m.fast" },
        { Card("\"prompt_tiers\":[{\"above_tokens\":0," + Rates + "}]"), "must be positive" },
        { Card("\"prompt_tiers\":[{\"above_tokens\":9," + Rates + "},{\"above_tokens\":9," + Rates + "}]"), "ascending" },
        { Card("\"peak_rates\":{\"input\":1,\"output\":2}"), "no peak_schedule" },
        { Card("\"peak_rates\":{\"input\":1,\"output\":2},\"prompt_tiers\":[{\"above_tokens\":9," + Rates + "}]", Head + Peak),
            "cannot combine" },
        { Card(models: Model("m") + "," + Model("m")), "overlapping validity" },
        { Card("\"aliases\":[\"\"]"), "empty alias" },
        { Card("\"aliases\":[\"m\"]"), "its own id" },
        { Card(models: Model("m", "\"aliases\":[\"n\"],") + "," + Model("n")), "collides" },
    };

    [Theory]
    [MemberData(nameof(BrokenCards))]
    public void ParseRefusesACardThatBreaksARule(string json, string message)
    {
        // Parsing the unmodified card first shows the base is valid, so the exception below comes
        // from the single change in json.
        Assert.Equal("acme", ProviderPricing.Parse(Card()).Provider);

        var error = Assert.Throws<PricingException>(() => ProviderPricing.Parse(json));
        Assert.Contains(message, error.Message);
    }
}
