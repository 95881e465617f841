namespace TokensUsage.Contracts;

/// <summary>
/// A provider's peak pricing block (metadata only).
/// </summary>
/// <param name="Days">Peak days ("SAT","SUN").</param>
/// <param name="WindowsUtc">UTC windows; start-inclusive, end-exclusive.</param>
public sealed record PricingPeak(
    IReadOnlyList<string> Days,
    IReadOnlyList<PricingPeakWindow> WindowsUtc);
