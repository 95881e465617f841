namespace TokensUsage.Core.Pricing;

/// <summary>
/// One step of a long-context premium. Named <c>PromptTier</c> rather than
/// <c>PricingTier</c> because "tier" already means the consumer's SKU (Pro/Max) so
/// the two readings would collide. Google rate card: above the break the tokens
/// of <B>that whole request</B> are billed at the higher rate, not just the
/// excess — "the pricing for all tokens in the prompt increase once it exceeds".
/// </summary>
public sealed record PromptTier(long ThresholdTokens, RateSet Rates);
