/*
 * Immutable account record with a plan, an optional five-hour-limit flag, linked data source ids
 * and an optional weekly reset day and minute.
 */
using System.Collections.Generic;

namespace TokensUsage.Contracts;

public sealed record AccountItem(
    long Id,
    string Label,
    AccountPlan Plan,
    bool? HasFiveHourLimit,
    IReadOnlyList<long> DataSourceIds,
    int? WeeklyResetDay = null,
    int? WeeklyResetMinute = null
);
