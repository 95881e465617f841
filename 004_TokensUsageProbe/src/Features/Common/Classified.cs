using TokensUsage.Contracts;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Collection;

namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// A usage event row paired with its resolved cost and its three expensive-usage flags
/// (1h, fast, haiku>100k).
/// </summary>
internal sealed record Classified(
    EventRow Row, CostResult Cost, bool OneHour, bool Fast, bool HaikuOver100k)
{
    /// <summary>
    /// True when at least one of the three flags is set; the cost does not affect it.
    /// </summary>
    public bool AnyExpensive => OneHour || Fast || HaikuOver100k;
}
