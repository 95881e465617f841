namespace TokensUsage.Contracts;

/// <summary>
/// One provider pricing snapshot.
/// </summary>
/// <param name="Provider">Provider id, e.g. "openai", "anthropic".</param>
/// <param name="Version">Snapshot version tag.</param>
/// <param name="CheckedOn">Date the rates were verified.</param>
/// <param name="SourceUrl">Primary rates source URL.</param>
/// <param name="Models">Base rate rows.</param>
/// <param name="Scheduled">Row-level-dated rates (same record shape).</param>
/// <param name="Peak">Provider peak block; null when not applicable.</param>
public sealed record PricingProvider(
    string Provider,
    string Version,
    DateOnly CheckedOn,
    string SourceUrl,
    IReadOnlyList<ModelRate> Models,
    IReadOnlyList<ModelRate> Scheduled,
    PricingPeak? Peak);
