/*
 * Declares three pricing states, and with no explicit values default(CostStatus) is Priced.
 */
namespace TokensUsage.Core.Pricing;

public enum CostStatus { Priced, Estimated, Unpriced }
