namespace TokensUsage.Contracts;

/// <summary>
/// Per-million-token USD rates for one (model, variant).
///
/// Prices mirror real billing — no provider-specific discount is baked in.
/// </summary>
/// <param name="Model">Canonical model id.</param>
/// <param name="Variant">Pricing variant (e.g. "standard", "priority").</param>
/// <param name="InputPerMTok">USD per 1M input tokens.</param>
/// <param name="OutputPerMTok">USD per 1M output tokens.</param>
/// <param name="CacheReadPerMTok">USD per 1M cache-read tokens.</param>
/// <param name="CacheWrite5mPerMTok">USD per 1M cache-write (ephemeral 5m) tokens.</param>
/// <param name="CacheWrite1hPerMTok">USD per 1M cache-write (ephemeral 1h) tokens.</param>
/// <param name="Aliases">Extra model ids that resolve to this rate.</param>
/// <param name="Note">Free-form provenance/caveat note.</param>
/// <param name="CacheWritePriced">False when the source prices no cache-write (→ 0).</param>
/// <param name="ValidFrom">Row effective date; null = applies since epoch.</param>
/// <param name="NeedsVerification">Flagged for human re-check upstream.</param>
public sealed record ModelRate(
    string Model,
    string Variant,
    decimal InputPerMTok,
    decimal OutputPerMTok,
    decimal CacheReadPerMTok,
    decimal CacheWrite5mPerMTok,
    decimal CacheWrite1hPerMTok,
    IReadOnlyList<string>? Aliases = null,
    string? Note = null,
    bool CacheWritePriced = true,
    DateOnly? ValidFrom = null,
    bool NeedsVerification = false);
