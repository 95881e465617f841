using TokensUsage.Contracts;

namespace TokensUsage.Companion.Monitoring;

/// <summary>One source's usage totals, under its label.</summary>
public sealed record SourceTotal(string Label, UsageTotals Totals);

/// <summary>Everything the status panel shows beyond the probe's liveness, gathered in
/// one place so a refresh either fills all of it or none of it.</summary>
public sealed record PanelData(
    SummaryResponse Summary,
    IReadOnlyList<DailyPoint> Last7Days,
    BudgetItem? MonthlyBudget,
    IReadOnlyList<SourceTotal> Sources);
