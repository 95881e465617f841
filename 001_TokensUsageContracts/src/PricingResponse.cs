namespace TokensUsage.Contracts;

/// <summary>Provider catalog.</summary>
/// <param name="Items">Provider aggregates.</param>
public sealed record ProviderListResponse(IReadOnlyList<ProviderItem> Items);

/// <summary>One provider usage aggregate.</summary>
/// <param name="Provider">Normalized provider label.</param>
/// <param name="Requests">Request count for this provider.</param>
public sealed record ProviderItem(string Provider, long Requests);

/// <summary>Snapshot-built model-rate table approximating OpenCode provider API pricing.</summary>
/// <param name="Version">Pricing snapshot / app version.</param>
/// <param name="CheckedOn">Provenance snapshot date.</param>
/// <param name="SourceUrl">Upstream reference URL.</param>
/// <param name="ValidFrom">Date from which these rates apply.</param>
/// <param name="Models">Per-model (input, output, cache-read, cache-write) USD/MTok.</param>
/// <param name="InferenceGeoUsMultiplier">Premium applied to Anthropic token charges when inference_geo is US-only.</param>
/// <param name="WebSearchPer1000Usd">Anthropic server-side web search cost per 1,000 requests.</param>
/// <param name="UnpricedModels">OpenCode models with no rate card, grouped by provider.</param>
/// <param name="Providers">Provider rollup behind the unpriced-model groups.</param>
/// <param name="Reference">Identifying metadata for the vendored pricing upstream snapshot.</param>
public sealed record PricingResponse(
    string Version,
    DateOnly CheckedOn,
    string SourceUrl,
    DateOnly ValidFrom,
    IReadOnlyList<ModelRate> Models,
    decimal InferenceGeoUsMultiplier,
    decimal WebSearchPer1000Usd,
    IReadOnlyList<UnpricedModel> UnpricedModels,
    IReadOnlyList<PricingProvider>? Providers = null,
    PricingReferenceInfo? Reference = null);

/// <summary>Identifying metadata for the vendored pricing upstream snapshot.</summary>
public sealed record PricingReferenceInfo(
    string Name,
    string Version,
    string Sha,
    DateOnly SnapshotDate,
    string SourceUrl,
    string License,
    int ModelCount);
