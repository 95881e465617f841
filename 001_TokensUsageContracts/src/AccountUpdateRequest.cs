/*
 * Partial account update where every field is optional: values default to null and
 * ClearWeeklyReset to false.
 */
namespace TokensUsage.Contracts;

public sealed record AccountUpdateRequest(
    string? Label = null,
    AccountPlan? Plan = null,
    int? WeeklyResetDay = null,
    int? WeeklyResetMinute = null,
    bool ClearWeeklyReset = false
);
