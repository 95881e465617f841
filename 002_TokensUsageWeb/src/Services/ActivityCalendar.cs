namespace TokensUsage.Web.Services;

/// <summary>The activity calendar's arithmetic: its window, per-month totals, cell levels and month labels.</summary>
public static class ActivityCalendar
{
    /// <summary>
    /// The trailing year up to <paramref name="today"/>, starting on a Monday (row 0) and no longer
    /// than the Probe's 366-day span.
    /// </summary>
    public static ActivityWindow Window(DateOnly today)
    {
        var start = today.AddDays(-(PeriodRange.MaxDays - 1));
        return new ActivityWindow(start.AddDays(((int)DayOfWeek.Monday - (int)start.DayOfWeek + 7) % 7), today);
    }

    /// <summary>Cost and tokens per calendar month of the window, oldest first; a month the window cuts is Partial.</summary>
    public static IEnumerable<MonthTotal> MonthTotals(ActivityWindow window, decimal[] cost, decimal[] tokens) =>
        Enumerable.Range(0, window.Days)
            .GroupBy(i => (window.Start.AddDays(i).Year, window.Start.AddDays(i).Month))
            .Select(month => new MonthTotal(
                month.Key.Year,
                month.Key.Month,
                month.Sum(i => cost[i]),
                month.Sum(i => tokens[i]),
                month.Count() < DateTime.DaysInMonth(month.Key.Year, month.Key.Month)));

    /// <summary>0 for an empty day, otherwise 1-4 by quarter of the busiest day's value.</summary>
    public static int[] Levels(decimal[] values)
    {
        var max = values.Length == 0 ? 0m : values.Max();
        return [.. values.Select(v => v <= 0m || max <= 0m ? 0 : (int)Math.Clamp(Math.Ceiling(v / max * 4m), 1m, 4m))];
    }

    /// <summary>The week columns whose Monday is in the first week of its month, where that month's label goes.</summary>
    public static IEnumerable<int> MonthLabelColumns(ActivityWindow window) =>
        Enumerable.Range(0, window.Weeks).Where(col => window.CellDate(col, 0).Day <= 7);
}
