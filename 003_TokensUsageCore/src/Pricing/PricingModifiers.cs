namespace TokensUsage.Core.Pricing;

/// <summary>
/// Dials that are NOT the per-token rate card. They are distinct causes and are
/// NOT folded into <see cref="ModelPrice"/> — a surcharge for US-only inference
/// does not raise the standard token list price, so folding it in would make the
/// quote silently stop reconciling to the bill.
/// </summary>
/// <param name="InferenceGeoUs">Applied where a response is pinned to US-only inference (<c>inference_geo: "us"</c>).</param>
/// <param name="WebSearchUsdPer1000">USD per 1,000 web search calls; null = not priced.</param>
public sealed record PricingModifiers(decimal InferenceGeoUs, decimal? WebSearchUsdPer1000);
