using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TokensUsage.Core.Pricing;

/// <summary>
/// The committed snapshot of LiteLLM's <c>model_prices_and_context_window.json</c>, filtered
/// down to the chat models the port can need and reduced to the named rate fields.
///
/// It exists for one reason: a model the user connected with their own API key, that ccusage
/// does not carry (a local Ollama model, say). The bundled <see cref="LiteLlm"/> table is a
/// copy of ccusage's catalog, so it has nothing for such a model and the model falls to
/// <c>provider-fallback</c> — or to no row at all. The reference has a price.
///
/// Matching mirrors <see cref="LiteLlm"/> exactly: a Pi model id in the JSON's own naming
/// (hyphen separators, dated suffix), then LiteLLM's provider spelling, then that spelling
/// with hyphens folded to underscores. The match key is derived from the matched name, never
/// from the Pi id, so a date suffix never rides into the displayed key.
/// </summary>
public sealed partial class ReferencePrices
{
    /// <summary>The provider behind the reference: the source is LiteLLM regardless of which
    /// upstream repo the SHA is pinned to.</summary>
    public const string VersionProvider = "litellm";

    private const string EmbeddedName = "TokensUsage.Core.PricingReference.litellm.json";

    /// <summary>Seven leading hex characters.</summary>
    private const int ShortShaLength = 7;

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first callers of Default share one parse
    /// of the embedded resource.
    /// </summary>
    private static readonly Lazy<ReferencePrices> DefaultCatalog =
        new(LoadEmbedded);

    private readonly Dictionary<string, Entry> _byKey;

    private ReferencePrices(string sha, DateOnly commitDate, string source, string license,
        string filter, Dictionary<string, Entry> byKey, int discardedCount)
    {
        Sha = sha;
        CommitDate = commitDate;
        Source = source;
        License = license;
        Filter = filter;
        _byKey = byKey;
        DiscardedCount = discardedCount;
    }

    /// <summary>The embedded snapshot, loaded once on first use.</summary>
    public static ReferencePrices Default => DefaultCatalog.Value;

    /// <summary>All 40 hex characters of the LiteLLM commit.</summary>
    public string Sha { get; }

    /// <summary>First 7 characters: what <see cref="Version"/> carries and Settings displays.</summary>
    public string ShortSha => Sha[..Math.Min(ShortShaLength, Sha.Length)];

    public DateOnly CommitDate { get; }

    public string Source { get; }

    public string License { get; }

    public string Filter { get; }

    /// <summary>Distinct matchable keys indexed.</summary>
    public int ModelCount => _byKey.Count;

    /// <summary>
    /// Entries refused at build: malformed, or a duplicate of a key already indexed.
    /// It exists so a bad entry is countable, never matchable.
    /// </summary>
    public int DiscardedCount { get; }

    /// <summary>
    /// <c>litellm@&lt;short sha&gt;</c> — the provenance recorded on a reference-priced
    /// event, distinct from the bundled <c>ccusage@&lt;version&gt;</c> label.
    /// </summary>
    public string Version => PricingVersion.Format(VersionProvider, ShortSha);

    /// <summary>True when a stored version label was produced by this catalog's family.</summary>
    public static bool IsReferenceVersion(string? storedVersion) =>
        storedVersion?.StartsWith(VersionProvider + "@", StringComparison.Ordinal) == true;

    /// <summary>
    /// Resolve a model the way <see cref="LiteLlm.Find"/> does, against a catalog pinned to a
    /// snapshot rather than to ccusage. <see cref="ReferenceMatch.HasCacheRead"/> is what
    /// <see cref="Calculator.CostEngine"/> uses to decide whether a zero
    /// <c>cache_read_input_token_cost</c> is an honest free read or an omission to fall back on.
    /// </summary>
    public ReferenceMatch? Find(string provider, string model)
    {
        // A blank provider or model never matches, so the caller gets null rather than a bare-name
        // hit.
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        // Order sets precedence: the model name as reported beats its undated stem, and within a
        // name, the bare key beats provider-prefixed and alias keys. The first key that exists and
        // whose provider agrees wins.
        foreach (var name in Names(model))
        {
            foreach (var key in Keys(provider, name))
            {
                // A key that exists but is booked under another provider does not end the search;
                // later spellings are still tried.
                if (_byKey.TryGetValue(key, out var entry) && ProviderMatches(provider, entry.LiteLlmProvider))
                {
                    // The returned key is the spelling that matched, so a stripped date or an
                    // alias prefix shows in it while the Pi id never does.
                    return new ReferenceMatch(key, entry.Price, entry.HasCacheRead);
                }
            }
        }

        return null;
    }

    /// <summary>The snapshot embedded in the assembly.</summary>
    public static ReferencePrices LoadEmbedded()
    {
        // A missing resource is reported as a PricingException, the same type callers get for bad
        // JSON.
        using var stream = typeof(ReferencePrices).Assembly.GetManifestResourceStream(EmbeddedName)
            ?? throw new PricingException($"Embedded resource '{EmbeddedName}' not found.");
        return Load(stream);
    }

    /// <summary>Load a snapshot from any stream — the fixture path the tests use.</summary>
    public static ReferencePrices Load(Stream json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return Build(document.RootElement);
        }
        catch (JsonException e)
        {
            throw new PricingException($"Invalid reference pricing JSON: {e.Message}", e);
        }
    }

    /// <summary>Load a snapshot from text.</summary>
    public static ReferencePrices Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return Build(document.RootElement);
        }
        catch (JsonException e)
        {
            throw new PricingException($"Invalid reference pricing JSON: {e.Message}", e);
        }
    }

    /// <summary>
    /// The Pi model id as reported, then the same id with a trailing <c>-YYYYMMDD</c> dated
    /// version stripped and the date verified against the calendar. This is exactly
    /// <see cref="LiteLlm"/>'s rule, and it does not guess at variant suffixes: a
    /// <c>-thinking-high</c> or <c>:thinking</c> id matches only through an exact key.
    /// </summary>
    private static IEnumerable<string> Names(string model)
    {
        yield return model;

        // "-YYYYMMDD" is nine characters, and the stem must keep at least one.
        if (model.Length <= 9 || model[^9] != '-')
        {
            yield break;
        }

        var date = model[^8..];
        // The date must be a real calendar day, so a suffix like "-20251340" stays part of the
        // name and only the exact id is tried.
        if (DateOnly.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
        {
            yield return model[..^9];
        }
    }

    /// <summary>
    /// LiteLLM's <c>provider/model</c> spelling: bare, <c>provider/model</c>, the provider
    /// with hyphens folded to underscores, and the handful of aliases LiteLLM itself uses.
    /// </summary>
    private static IEnumerable<string> Keys(string provider, string name)
    {
        yield return name;
        yield return provider + "/" + name;

        var normalized = NormalizeProvider(provider);
        // The underscore spelling is tried only when it differs, so a provider without hyphens is
        // not looked up twice.
        if (!string.Equals(normalized, provider, StringComparison.Ordinal))
        {
            yield return normalized + "/" + name;
        }

        foreach (var prefix in AliasPrefixes(provider))
        {
            yield return prefix + "/" + name;
        }
    }

    private static string NormalizeProvider(string provider) => provider.Replace('-', '_');

    /// <summary>
    /// LiteLLM prefixes the same model under more than one provider: <c>gemini/</c> as well
    /// as <c>google/</c>, and <c>azure/</c> under <c>azure-openai-responses</c>. Keys are
    /// matched by spelling, so each alias is a separate exact lookup.
    /// </summary>
    private static IEnumerable<string> AliasPrefixes(string provider) => provider switch
    {
        "google" => new[] { "gemini" },
        "amazon-bedrock" => new[] { "bedrock" },
        "google-vertex" => new[] { "vertex_ai" },
        "github-copilot" => new[] { "github_copilot" },
        "azure-openai-responses" => new[] { "azure" },
        "openai-codex" => new[] { "openai" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// An entry reachable only through an alias keeps its own bookkeeping provider, so a
    /// lookup still insists the two agree — <c>azure/x</c> must not satisfy a model that
    /// LiteLLM books under <c>openai</c>. The provider family is LiteLLM's vocabulary, not ours.
    /// </summary>
    private static bool ProviderMatches(string provider, string liteLlmProvider) =>
        string.Equals(provider, liteLlmProvider, StringComparison.Ordinal)
        || string.Equals(NormalizeProvider(provider), liteLlmProvider, StringComparison.Ordinal)
        || provider switch
        {
            "google" => liteLlmProvider == "gemini",
            "amazon-bedrock" => liteLlmProvider is "bedrock" or "bedrock_converse",
            "google-vertex" => liteLlmProvider.StartsWith("vertex_ai", StringComparison.Ordinal),
            "github-copilot" => liteLlmProvider == "github_copilot",
            "azure-openai-responses" => liteLlmProvider == "azure",
            "openai-codex" => liteLlmProvider == "openai",
            _ => false,
        };

    private static ReferencePrices Build(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new PricingException("Reference pricing file must be a JSON object.");
        }

        // The sha must be exactly 40 lowercase hex characters, so ShortSha always gets its full 7
        // characters from a loaded snapshot.
        var sha = RequiredString(root, "sha");
        if (!ShaRegex().IsMatch(sha))
        {
            throw new PricingException($"Reference pricing 'sha' must be 40 lowercase hex characters, got '{sha}'.");
        }

        var date = RequiredString(root, "commit_date");
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var commitDate))
        {
            throw new PricingException($"Reference pricing 'commit_date' must be yyyy-MM-dd, got '{date}'.");
        }

        var source = RequiredString(root, "source");
        var license = RequiredString(root, "license");
        var filter = RequiredString(root, "filter");

        if (!root.TryGetProperty("models", out var modelsElement) ||
            modelsElement.ValueKind != JsonValueKind.Object)
        {
            throw new PricingException("Reference pricing file has no 'models' object.");
        }

        // Keys compare without regard to case, so "GPT-4o" and "gpt-4o" collide: the first in
        // document order is kept and the later one counts as discarded.
        var byKey = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var discarded = 0;
        foreach (var property in modelsElement.EnumerateObject())
        {
            var entry = BuildEntry(property.Name, property.Value);
            // A malformed entry and a duplicate key both only raise the discarded count, and
            // neither fails the load.
            if (entry is null || !byKey.TryAdd(property.Name, entry))
            {
                discarded++;
            }
        }

        return new ReferencePrices(sha, commitDate, source, license, filter, byKey, discarded);
    }

    /// <summary>
    /// One <c>model_prices_and_context_window</c> entry into <see cref="ModelPrice"/>.
    /// Everything comes from the named cost fields. There is deliberately no sibling of
    /// <c>LiteLlm.FromUsdPerToken</c> here, because that one is an exact clone of ccusage's
    /// fabrication and must never be reused for a measured source.
    /// </summary>
    private static Entry? BuildEntry(string key, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var fields = new Dictionary<string, decimal>(StringComparer.Ordinal);
        string? provider = null;
        foreach (var property in value.EnumerateObject())
        {
            if (property.Name == "litellm_provider")
            {
                // A non-string provider counts as missing, which makes the entry discarded below.
                provider = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                continue;
            }

            // Negative rates are refused, not clamped: -1.0 means "unknown", not "free".
            if (property.Value.ValueKind == JsonValueKind.Number &&
                property.Value.TryGetDecimal(out var number))
            {
                if (number < 0m)
                {
                    return null;
                }

                fields[property.Name] = number;
            }
        }

        // An entry needs a provider and both base rates; otherwise it is discarded rather than
        // indexed with guessed prices.
        if (string.IsNullOrEmpty(provider) ||
            !fields.TryGetValue("input_cost_per_token", out var input) ||
            !fields.TryGetValue("output_cost_per_token", out var output))
        {
            return null;
        }

        // Recorded before the fallback in Rates replaces an absent cache read with the input rate,
        // so a missing field stays distinguishable from an explicit zero.
        var hasCacheRead = fields.ContainsKey("cache_read_input_token_cost");
        var cacheWrite5mSeparate = fields.ContainsKey("cache_creation_input_token_cost");

        var rates = Rates(fields, tierSuffix: "", input, output);

        // The k suffix is decimal thousands: 128k = 128,000, matching ccusage's
        // 200000 from "200k". Ascending order is the tiering rule, not a nicety —
        // unit_price.rs::validate rejects anything else.
        var suffix = new SortedSet<long>();
        foreach (var name in fields.Keys)
        {
            var match = TierRegex().Match(name);
            if (match.Success &&
                long.TryParse(match.Groups["k"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var k) &&
                k > 0 && k < 1_000_000_000)
            {
                // The threshold is kept in tokens, so "128k" is stored as 128000, and the
                // SortedSet gives ascending order with one tier per threshold even when several
                // fields share a suffix. The bound on k keeps k * 1000 within long.
                suffix.Add(k * 1000);
            }
        }

        // The suffix is rebuilt from threshold / 1000, which is exact because every threshold is a
        // multiple of 1000.
        var tiers = suffix
            .Select(threshold => new PromptTier(threshold,
                Rates(fields, tierSuffix: "_above_" + threshold / 1000 + "k_tokens", input, output)))
            .ToList();

        var price = new ModelPrice(
            Id: key,
            ValidFrom: DateOnly.MinValue,
            ValidTo: null,
            UsMultiplierApplies: false,
            Rates: rates,
            Fast: null,
            Tiers: tiers,
            PeakRates: null,
            Aliases: Array.Empty<string>(),
            HasCacheWrite: cacheWrite5mSeparate,
            Note: "");

        return new Entry(provider, price, hasCacheRead);
    }

    private static RateSet Rates(
        IReadOnlyDictionary<string, decimal> fields, string tierSuffix, decimal baseInput, decimal baseOutput)
    {
        decimal Select(string name, decimal fallback) =>
            Field(fields, name, tierSuffix) ?? fallback;

        var input = Select("input_cost_per_token", baseInput);
        var output = Select("output_cost_per_token", baseOutput);
        var read = Select("cache_read_input_token_cost", input); // absent: the documented input fallback
        var write5m = Select("cache_creation_input_token_cost", 0m);
        // Tiered, the one-hour rate comes only from its own suffixed field, never the untiered 1h
        // field, so the fallback below can hold it at or above the tier's 5m rate; untiered, the
        // plain field applies.
        decimal? own1h = tierSuffix.Length > 0
            ? (fields.TryGetValue("cache_creation_input_token_cost_above_1hr" + tierSuffix, out var tier1h) ? (decimal?)tier1h : null)
            : Field(fields, "cache_creation_input_token_cost_above_1hr", tierSuffix);
        var write1h = own1h ?? TierWrite1hFallback(fields, tierSuffix, write5m);

        // Snapshot rates are USD per token and RateSet holds per-million figures: 0.000003 per
        // token becomes 3.00.
        return new RateSet(
            Input: input * PerMillion,
            Output: output * PerMillion,
            CacheRead: read * PerMillion,
            CacheWrite5m: write5m * PerMillion,
            CacheWrite1h: write1h * PerMillion);
    }

    /// <summary>
    /// A tier without its own <c>cache_creation_input_token_cost_above_1hr</c> inherits the
    /// base one-hour rate, else the base <c>cache_creation_input_token_cost</c> — but never
    /// downward: <c>Math.Max</c> keeps it at or above the tier's own
    /// <paramref name="write5m"/> rate. Untiered, the 5m rate itself stands in.
    /// </summary>
    private static decimal TierWrite1hFallback(
        IReadOnlyDictionary<string, decimal> fields, string tierSuffix, decimal write5m)
    {
        // No tier suffix means the base rate set, where the 5m write rate, zero when absent, is
        // the one-hour rate.
        if (tierSuffix.Length == 0)
        {
            return write5m;
        }

        // Example: base 5m write 0.00000375 with no base 1h field, tier 5m write 0.0000075; the
        // tier's 1h rate is Math.Max(0.00000375, 0.0000075) = 0.0000075.
        var baseWrite = fields.TryGetValue("cache_creation_input_token_cost", out var w) ? w : 0m;
        var base1h = fields.TryGetValue("cache_creation_input_token_cost_above_1hr", out var b) ? b : baseWrite;
        return Math.Max(base1h, write5m);
    }

    /// <summary>Tier overrides replace the base, never add to it. Missing: <c>null</c>.</summary>
    private static decimal? Field(
        IReadOnlyDictionary<string, decimal> fields, string name, string tierSuffix) =>
        tierSuffix.Length > 0 && fields.TryGetValue(name + tierSuffix, out var value)
            ? value
            : fields.TryGetValue(name, out value)
                ? value
                : null;

    private static string RequiredString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(element.GetString())
            ? element.GetString()!
            : throw new PricingException($"Reference pricing file needs a non-empty '{name}'.");

    private const decimal PerMillion = 1_000_000m;

    [GeneratedRegex("^[0-9a-f]{40}$")]
    private static partial Regex ShaRegex();

    [GeneratedRegex("^(?:input_cost_per_token|output_cost_per_token|cache_read_input_token_cost|cache_creation_input_token_cost|cache_creation_input_token_cost_above_1hr)_above_(?<k>\\d+)k_tokens$")]
    private static partial Regex TierRegex();

    /// <summary>
    /// One indexed key: the provider and prices behind a matchable LiteLLM lookup key.
    /// The model name is the key itself, so <c>Price.Key</c> and the <c>Find</c> key agree —
    /// which is what keeps a reference price from rewriting a stored model name.
    /// </summary>
    private sealed record Entry(string LiteLlmProvider, ModelPrice Price, bool HasCacheRead);
}

/// <summary>
/// A resolved reference-catalog lookup. Unlike <see cref="ModelPriceMatch"/>, which only
/// carries the fields the CLI prints today, this holds the whole <see cref="ModelPrice"/>:
/// pricing the event from it would be meaningless with the tiers and the 5m/1h shape flags
/// stripped off.
/// </summary>
/// <param name="HasCacheRead">Whether the snapshot sets a cache-read rate at all — false
/// when <c>cache_read_input_token_cost</c> is absent and the read falls back to the input
/// rate. It is what lets a priced read <c>$0.0000</c> honestly while an absent rate falls
/// back.</param>
public sealed record ReferenceMatch(string Key, ModelPrice Price, bool HasCacheRead);
