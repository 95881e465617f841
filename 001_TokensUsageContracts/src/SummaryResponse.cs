/*
 * Immutable dashboard snapshot for one day, holding paired totals for comparison, a daily series,
 * monthly breakdowns, attention items, the global monthly budget and a data flag.
 */
namespace TokensUsage.Contracts;

public sealed record SummaryResponse(
    DateOnly Today,
    UsageTotals TodayTotals,
    UsageTotals YesterdayTotals,
    UsageTotals Last7Days,
    UsageTotals Previous7Days,
    UsageTotals MonthToDate,
    IReadOnlyList<DailyPoint> Last30Days,
    IReadOnlyList<BreakdownRow> ModelsThisMonth,
    IReadOnlyList<BreakdownRow> TopProjectsThisMonth,
    IReadOnlyList<RequestItem> Attention,
    BudgetItem MonthlyGlobalBudget,
    bool HasData);
