namespace TokensUsage.Core.Pricing;

/// <summary>
/// What one model costs, for the <B>window its rates are in force</B> — a dated
/// interval, not a table row: a model's price starts <I>when</I> that rate card
/// exists, and the naive dictionary keyed by name kept no memory of that, so it
/// priced every overlap event at the present rate. The interval is half-open,
/// <c>[ValidFrom, ValidTo)</c> in UTC: a charge dated exactly on the rate-change
/// instant is billed at the new card, which is what "in effect from" means.
/// </summary>
/// <param name="Fast">
/// Anthropic's Fast mode rates as whole replacements. Null = the model has no Fast mode.
/// </param>
/// <param name="Tiers">Tiers in ascending threshold order; the highest not exceeded applies.</param>
/// <param name="PeakRates">Time-of-day rates (Google 2.5 Pro); null = the model has no peak pricing.</param>
/// <param name="HasCacheWrite">False = the provider exposes no cache-write figure (implicit caching).</param>
/// <param name="NeedsVerification">
/// The card was filled from inference and its source (a comparison aggregator, not the
/// provider's rate card) does not yet confirm the unusual values. <c>cost verify</c> lists
/// these; until it is confirmed, recorded cost is unofficial (<c>cost</c> already says so).
/// A verified card is rewritten, never merged — verification replaces the row.
/// </param>
public sealed record ModelPrice(
    string Id,
    DateOnly ValidFrom,
    DateOnly? ValidTo,
    bool UsMultiplierApplies,
    RateSet Rates,
    RateSet? Fast,
    IReadOnlyList<PromptTier> Tiers,
    RateSet? PeakRates,
    IReadOnlyList<string> Aliases,
    bool HasCacheWrite,
    string Note,
    bool NeedsVerification = false)
{
    /// <summary>
    /// ValidFrom is read as midnight UTC of that date, so a card dated on a given day takes effect
    /// at 00:00Z, not at local midnight.
    /// </summary>
    internal DateTimeOffset StartUtc => new(ValidFrom.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
    /// <summary>
    /// A null ValidTo leaves the window open-ended; the card stays active for every instant from
    /// its start onward.
    /// </summary>
    internal DateTimeOffset? EndUtc => ValidTo is { } to ? new DateTimeOffset(to.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : null;

    /// <summary>Half-open: in effect from <see cref="ValidFrom"/> up to, not including, <see cref="ValidTo"/>.</summary>
    public bool IsActiveAt(DateTimeOffset instant) => instant >= StartUtc && (EndUtc is not { } end || instant < end);
}
