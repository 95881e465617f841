/*
 * Immutable records that nest into one per-account value: a five-hour block estimate, a week
 * estimate holding two meters, and optional official windows.
 */
namespace TokensUsage.Contracts;

public sealed record FiveHourBlockEstimate(
    DateTimeOffset Start,
    DateTimeOffset End,
    UsageTotals Totals,
    decimal CostPerHourUsd,
    long TokensPerHour,
    int RemainingMinutes);

/// <summary>
/// Both projected values are nullable, so a meter can carry totals and daily rates without a
/// projection.
/// </summary>
public sealed record WeekMeter(
    UsageTotals Totals,
    decimal DailyCostUsd,
    long DailyTokens,
    decimal? ProjectedCostUsd,
    long? ProjectedTokens);

public sealed record WeekEstimate(
    DateTimeOffset Start,
    DateTimeOffset? NextReset,
    bool ResetInformed,
    WeekMeter AllModels,
    WeekMeter FableOnly);

public sealed record OfficialWindow(
    double UsedPercentage,
    DateTimeOffset? ResetsAt,
    DateTimeOffset ObservedAt);

public sealed record OfficialLimits(
    OfficialWindow FiveHour,
    OfficialWindow SevenDay);

/// <summary>
/// Official defaults to null, so callers may omit it; HasFiveHourLimit also allows null besides
/// true and false.
/// </summary>
public sealed record AccountLimits(
    long AccountId,
    string Label,
    AccountPlan Plan,
    bool? HasFiveHourLimit,
    FiveHourBlockEstimate Block,
    WeekEstimate Week,
    OfficialLimits? Official = null);
