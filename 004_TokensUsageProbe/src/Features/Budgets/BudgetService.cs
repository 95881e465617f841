using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Budgets;

/// <summary>
/// Cada budget anotado com o que <b>já</b> foi gasto no período corrente e o dia em que o gasto
/// acumulado atingiu o limite, se atingiu.
/// </summary>
internal sealed class BudgetService(
    UsageRepository repository,
    UsageQueries queries,
    PeriodResolver periods)
{
    /// <summary>
    /// Day used as "today" when callers pick the current period; comes from the resolver so budgets
    /// and reports agree on the date.
    /// </summary>
    public DateOnly Today => periods.Today;

    public async Task<IReadOnlyList<BudgetItem>> ListAsync(DateOnly today, CancellationToken ct)
    {
        var budgets = await repository.GetBudgetsAsync(ct);
        var items = await Task.WhenAll(budgets.Select(budget =>
            Task.Run(() => ToItemAsync(budget, today, ct), ct)));
        return Order(items);
    }

    /// <summary>
    /// O budget global mensal, medido sobre a série diária já lida do mês corrente quando ela é informada.
    /// </summary>
    public async Task<BudgetItem?> GetGlobalMonthlyAsync(
        DateOnly today, IReadOnlyList<DailyPoint>? globalDaily, CancellationToken ct)
    {
        var (start, end) = (PeriodResolver.MonthStart(today), PeriodResolver.MonthEnd(today));
        // Trimmed to the current month so its count can match the range's day count in
        // ToItemAsync.
        var month = globalDaily?.Where(p => p.Date >= start && p.Date <= end).ToList();
        var budgets = await repository.GetBudgetsAsync(ct);
        var items = await Task.WhenAll(budgets
            .Where(b => b.Scope == "global" && b.Period == "monthly")
            .Select(budget => Task.Run(() => ToItemAsync(budget, today, ct, month), ct)));
        // Only one item is returned even if several global monthly budgets exist; an over-budget
        // one wins, then lowest Id.
        return Order(items).FirstOrDefault();
    }

    /// <summary>
    /// Estourados primeiro e, entre iguais, por Id crescente.
    /// </summary>
    private static List<BudgetItem> Order(IEnumerable<BudgetItem> items) =>
        items.OrderByDescending(i => i.Level == BudgetLevel.Exceeded).ThenBy(i => i.Id).ToList();

    /// <summary>
    /// A daily budget covers only today; a monthly one runs from the first to the last day of
    /// today's month.
    /// </summary>
    public async Task<BudgetItem> ToItemAsync(Budget budget, DateOnly today, CancellationToken ct,
        IReadOnlyList<DailyPoint>? knownDaily = null)
    {
        var monthly = budget.Period == "monthly";
        var start = monthly ? PeriodResolver.MonthStart(today) : today;
        var end = monthly ? PeriodResolver.MonthEnd(today) : today;
        var range = periods.Range(start, end);

        var projectPath = budget.Scope == "project" && budget.ProjectPath is not null
            ? BudgetEndpoints.NormalizePath(budget.ProjectPath)
            : null;
        // O daily já lido pelo chamador (série do escopo) substitui o scan do agregado quando
        // se o escopo é o período inteiro e não filtra nenhum projeto.
        var daily = projectPath is null && knownDaily is { Count: > 0 } && knownDaily.Count == range.Days.Count
            ? knownDaily
            : await queries.GetDailyAsync(range, projectPath, SourceFilter.None, ct);
        // Spent is the sum of every day in the period, so it can exceed the limit and percent can
        // pass 1.
        var spent = daily.Aggregate(UsageTotals.Empty, (a, p) => a.Plus(p.Totals)).CostUsd;
        var limit = Money.FromNanos(budget.LimitNanos);

        DateOnly? hitDate = null;
        var running = 0m;
        // Walks days in series order and stops at the first day the running total reaches the
        // limit; stays null if it never does.
        foreach (var point in daily)
        {
            running += point.Totals.CostUsd;
            if (running >= limit)
            {
                hitDate = point.Date;
                break;
            }
        }

        // Ratio, not a percentage: 30 spent against 40 is 0.75.
        var percent = spent / limit;
        // Integer form of 80%: 32 spent against 40 gives 160 >= 160, so Warning.
        var level = spent >= limit ? BudgetLevel.Exceeded
            : spent * 5 >= limit * 4 ? BudgetLevel.Warning
            : BudgetLevel.Ok;

        return new BudgetItem(budget.Id,
            budget.Scope == "project" ? BudgetScope.Project : BudgetScope.Global,
            budget.ProjectPath, Names.ProjectName(budget.ProjectPath),
            monthly ? BudgetPeriod.Monthly : BudgetPeriod.Daily,
            limit, spent, percent, level, start, end, hitDate);
    }
}
