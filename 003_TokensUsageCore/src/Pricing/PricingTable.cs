using System.Reflection;

namespace TokensUsage.Core.Pricing;

/// <summary>
/// The embedded, versioned rate table: one <c>pricing/{provider}.json</c> per
/// provider, each scanned for models valid at a given instant. Shipping the table
/// inside the library, rather than the host, has two consequences
/// that matter.
///
/// (1) The default build is self-contained — no file to lose, no network — which
///     is what lets <c>tokens-usage.exe cost</c> answer on a machine where nothing
///     else exists.
/// (2) <b>Changing a pricing file is a rate-card release: rebuild, which re-reads
///     the table, and republish; it is not a drop-in file swap</b> — bump
///     the file's <c>version</c> first, because the costing spool's Epoch is pinned
///     to it and replaying under a changed table must relabel, never promote.
///
/// A model the table does not price yields <b>null</b>, never $0.00: pricing an event at
/// $0.00 because the model is new is exactly how costs go missing. The caller records
/// the gap (<c>pricing_holes</c>), so one unknown model does not abort a costing run.
/// </summary>
public sealed class PricingTable
{
    public static PricingTable Default => DefaultTable.Value;

    /// <summary>
    /// Lazy defers reading the embedded resources until first use, and a load failure surfaces
    /// there as a thrown exception.
    /// </summary>
    private static readonly Lazy<PricingTable> DefaultTable = new(LoadEmbedded);

    // Resources are "TokensUsage.Core.Pricing.{provider}.json". The assembly name is the
    // namespace prefix, so a rename breaks every embedded read at once — which is the
    // point: it must fail loudly rather than ship an empty table.
    private const string EmbeddedPrefix = "TokensUsage.Core.Pricing.";

    private readonly Dictionary<string, ProviderPricing> _byProvider;

    private PricingTable(IReadOnlyList<ProviderPricing> providers)
    {
        Providers = providers;
        // ToDictionary would throw on duplicate providers; the Of factory rejects duplicates first
        // with a clearer PricingException.
        _byProvider = providers.ToDictionary(p => p.Provider, StringComparer.Ordinal);
    }

    /// <summary>
    /// The embedded provider files, ordered by provider name. A usage line names
    /// its provider, and its stamp is read against THAT provider's file — never
    /// against one merged version: two providers can both ship card v1.0.0, and a
    /// shared stamp is an envelope claiming both cost models restamp together.
    /// </summary>
    public IReadOnlyList<ProviderPricing> Providers { get; }

    /// <summary>
    /// The named provider's file, or null when the table does not price it. A null
    /// answer is a known gap ("unknown provider"), recorded rather than zero-filled,
    /// and — the point of per-provider stamps — only that provider's lines stall.
    /// </summary>
    public ProviderPricing? Provider(string provider) =>
        string.IsNullOrEmpty(provider) || !_byProvider.TryGetValue(provider, out var p) ? null : p;

    /// <summary>
    /// The stamp a provider's lines are frozen with — <c>"provider@version"</c>, with
    /// version "none" when the table does not price the provider, and provider "unknown"
    /// when none is named. Routes through <see cref="PricingVersion.Format"/>,
    /// which owns that rule.
    /// </summary>
    public string VersionFor(string? provider) =>
        string.IsNullOrWhiteSpace(provider)
            ? PricingVersion.Format("unknown", PricingVersion.NoVersion)
            : PricingVersion.Format(provider, Provider(provider)?.Version ?? PricingVersion.NoVersion);

    /// <summary>
    /// Finds the price row for <paramref name="model"/> active at <paramref name="instant"/>
    /// within that <paramref name="provider"/>'s table. Returns null — and sets
    /// <paramref name="knownModel"/> — when the model is unknown to the provider or the
    /// instant falls outside its <see cref="ModelPrice"/> window.
    /// </summary>
    public ModelPrice? Find(string? provider, string model, DateTimeOffset instant, out bool knownModel)
    {
        // A null provider becomes an empty string, which Provider maps to null, so that case
        // reports an unknown model rather than throwing.
        if (Provider(provider ?? "") is not { } p) { knownModel = false; return null; }
        return p.Find(model, instant, out knownModel);
    }

    /// <summary>Builds a table from provider files; two files declaring the same provider are rejected.</summary>
    public static PricingTable Of(params ProviderPricing[] providers)
    {
        // The comparison is ordinal, so provider names that differ only in case count as two
        // separate providers.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in providers)
        {
            if (!seen.Add(file.Provider))
                throw new PricingException($"Two pricing files declare the provider '{file.Provider}'.");
        }
        // Sorting by provider gives Providers a stable order whatever order the files were passed
        // in.
        return new PricingTable([.. providers.OrderBy(p => p.Provider, StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Reads every embedded <c>{provider}.json</c>; each file must declare the provider
    /// its resource name carries.
    /// </summary>
    public static PricingTable LoadEmbedded()
    {
        var assembly = typeof(PricingTable).Assembly;
        // Names are sorted ordinally so the load order, and any error message produced along the
        // way, is the same from one run to the next.
        var names = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(EmbeddedPrefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToList();
        // An empty table is refused outright, because it would silently price every event as a
        // gap.
        if (names.Count == 0)
            throw new PricingException($"No embedded pricing resource '{EmbeddedPrefix}*.json' found.");

        var providers = new List<ProviderPricing>();
        foreach (var name in names)
        {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new PricingException($"Embedded resource '{name}' not found.");
            var pricing = ProviderPricing.Load(stream);
            // The provider name is the resource name with the prefix and the ".json" suffix
            // removed; for example "TokensUsage.Core.Pricing.google.json" gives "google".
            var expected = name[EmbeddedPrefix.Length..^".json".Length];
            if (!string.Equals(pricing.Provider, expected, StringComparison.Ordinal))
                throw new PricingException($"Embedded file '{name}' declares provider '{pricing.Provider}', expected '{expected}'.");
            providers.Add(pricing);
        }
        return Of(providers.ToArray());
    }

    /// <summary>A single-provider table read from a stream.</summary>
    public static PricingTable Load(Stream json) => Of(ProviderPricing.Load(json));

    /// <summary>A single-provider table parsed from JSON text.</summary>
    public static PricingTable Parse(string json) => Of(ProviderPricing.Parse(json));
}

/// <summary>
/// The pricing-version label stamped on costed events. Two providers' files can both
/// carry card <c>1.0.0</c>, so the label carries the provider —
/// <c>"provider@version"</c> ("none" when the table does not price it). A bare label
/// is read as the LEGACY provider's, because every label recorded before the provider
/// was carried was bare: a cost-suspect flag on those events would arrive unmatchable otherwise.
/// </summary>
public static class PricingVersion
{
    /// <summary>A provider's card version reads <c>provider@version</c>; every bare label predates that and is the legacy file's.</summary>
    public const string LegacyProvider = "anthropic";

    /// <summary>No priced provider — the label shown instead of a version.</summary>
    public const string NoVersion = "none";

    /// <summary>The label for a priced provider's version — the one construction site, shared by the stamp and closing-label matching.</summary>
    public static string Format(string provider, string version) => $"{provider}@{version}";

    /// <summary>
    /// Splits a stored label back into provider and version — the inverse the closing
    /// flag matching runs through, which compares provider and version separately so a
    /// closing claim over one provider's card can never fuzz-match another's. A bare
    /// label reads as the legacy provider (every bare label ever recorded was Anthropic's).
    /// </summary>
    public static bool TryParse(string? stored, out string provider, out string version)
    {
        provider = "";
        version = "";
        if (string.IsNullOrWhiteSpace(stored)) return false;

        // Splitting on every '@' means a label containing two or more '@' signs yields three or
        // more parts and is rejected.
        var parts = stored.Split('@');
        switch (parts.Length)
        {
            case 1:
                provider = LegacyProvider;
                version = stored;
                return true;
            // If either side of the '@' is empty, as in "@1.0.0" or "google@", this case does not
            // match and the label is rejected.
            case 2 when parts[0].Length > 0 && parts[1].Length > 0:
                provider = parts[0];
                version = parts[1];
                return true;
        }
        return false;
    }
}
