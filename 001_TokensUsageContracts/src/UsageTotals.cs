/*
 * Immutable record of usage cost, token counts and request counts, with a shared zero instance and
 * a computed token total.
 */
namespace TokensUsage.Contracts;


using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record UsageTotals(
    decimal CostUsd,
    long InputTokens,
    long OutputTokens,
    long CacheReadTokens,
    long CacheWriteTokens,
    int Requests,
    int EstimatedRequests,
    int UnpricedRequests)
{
    public static UsageTotals Empty { get; } = new(
        decimal.Zero,
        0,
        0,
        0,
        0,
        0,
        0,
        0);

    /// <summary>
    /// Computed on each read: 10 input, 5 output, 2 cache-read and 1 cache-write tokens give 18.
    /// </summary>
    public long TotalTokens => InputTokens + OutputTokens + CacheReadTokens + CacheWriteTokens;
}
