/*
 * Backs the overview page by loading a usage summary on initialization and turning its data into
 * localized strings, CSS classes, chart points and share items for the markup. LoadAsync cancels
 * any earlier request and clears the result so the page shows its loading state. A generation
 * counter ensures that only the newest reply is stored, and Dispose cancels whatever request is
 * still pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

public partial class Overview : IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private UsageLabels Labels { get; set; } = null!;
    [Inject] private UsageFormat Format { get; set; } = null!;
    [Inject] private UsageApiClient Api { get; set; } = null!;
    private ApiResult<SummaryResponse>? result;
    private CancellationTokenSource? cts;
    private int generation;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        cts?.Cancel();
        cts?.Dispose();
        var stop = cts = new CancellationTokenSource();
        var mine = ++generation;

        // Clearing result and re-rendering before the await makes the markup show its loading
        // state rather than the previous summary.
        result = null;
        StateHasChanged();
        var loaded = await Api.GetSummaryAsync(stop.Token);
        // If another load started during the await, generation has moved past mine and this stale
        // reply is dropped.
        if (mine == generation)
        {
            result = loaded;
        }
    }

    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>
    /// Clamps to 0..1 first, so 1.234 renders as "100" and 0.4567 as "45.67" with invariant digits.
    /// </summary>
    private static string Pct(decimal ratio) =>
        (Math.Clamp(ratio, 0m, 1m) * 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private string BudgetText(BudgetItem budget, DateOnly today)
    {
        if (budget.Level == BudgetLevel.Exceeded)
        {
            return L["BudgetExceeded", Format.Usd(budget.SpentUsd), Format.Usd(budget.LimitUsd)];
        }

        // A period that ended before today counts as 0 days left, never negative.
        var left = Math.Max(0, budget.PeriodEnd.DayNumber - today.DayNumber);
        return L["BudgetUsed", Format.Percent(budget.Ratio), Format.Usd(budget.SpentUsd),
            Format.Usd(budget.LimitUsd), Format.Plural("DayCount", left)];
    }

    private string? Delta(decimal current, decimal previous, string key)
    {
        // A relative change is undefined without a positive previous value, so no delta text is
        // shown.
        if (previous <= 0)
        {
            return null;
        }

        // For example, current 150 and previous 100 give 0.5, rendered as "+" and 50 percent in
        // the current culture, while 80 against 100 gives a minus sign and 20 percent.
        var change = (current - previous) / previous;
        var sign = change >= 0 ? "+" : "−";
        var rendered = $"{sign}{Math.Abs(change).ToString("P0", System.Globalization.CultureInfo.CurrentCulture)}";
        return L[key, rendered];
    }

    private static string DeltaClass(decimal current, decimal previous)
    {
        // Returns no class in the same case where Delta returns no text, and also when the value
        // is unchanged.
        if (previous <= 0 || current == previous)
        {
            return "";
        }

        return current > previous ? "is-up" : "is-down";
    }

    private string? CacheShare(UsageTotals totals)
    {
        if (totals.TotalTokens == 0)
        {
            return null;
        }

        var share = (decimal)totals.CacheReadTokens / totals.TotalTokens;
        return L["CacheShare", Format.Percent(share)];
    }

    private List<ChartPoint> DailyPoints(SummaryResponse summary) =>
        summary.Last30Days.Select(point => new ChartPoint(
            Format.Date(point.Date), Format.ChartDay(point.Date), point.Totals.CostUsd, Format.Usd(point.Totals.CostUsd)
        )).ToList();

    private string DailySummary(SummaryResponse summary)
    {
        if (summary.Last30Days.Count == 0)
        {
            return L["CostPerDay"];
        }

        // The count check above guarantees that MaxBy finds a point here.
        var peak = summary.Last30Days.MaxBy(point => point.Totals.CostUsd)!;
        return L["ChartCostSummary", Format.Plural("DayCount", summary.Last30Days.Count),
            Format.Usd(summary.Last30Days.Sum(point => point.Totals.CostUsd)),
            Format.Usd(peak.Totals.CostUsd), Format.Date(peak.Date)];
    }

    private List<ShareItem> ModelShares(SummaryResponse summary) =>
        summary.ModelsThisMonth.Select(row => new ShareItem(
            Labels.Row(BreakdownDimension.Model, row), Format.Usd(row.Totals.CostUsd), row.Share, Format.Percent(row.Share)
        )).ToList();
}
