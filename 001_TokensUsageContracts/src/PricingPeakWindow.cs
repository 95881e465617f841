namespace TokensUsage.Contracts;

/// <summary>
/// One peak window inside a provider's peak block.
/// </summary>
/// <param name="From">Window start, "HH:mm:ss" UTC.</param>
/// <param name="To">Window end, "HH:mm:ss" UTC (start-inclusive, end-exclusive).</param>
public sealed record PricingPeakWindow(string From, string To);
