/*
 * Serves three read-only GET routes, each of which resolves the optional data-source, account,
 * tool and provider filter first and returns any resolution error unchanged. The summary route
 * fetches one daily series and builds every date window from slices of it: today, yesterday, the
 * last 7 days, the 7 days before those, month-to-date and the 30-day list. It runs the independent
 * queries concurrently, then uses the month-to-date cost as the base for the model and project
 * breakdown rows. The time-series route validates a period query before the filter, and the
 * projects route turns stored project paths into display items.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Breakdown;
using TokensUsage.Probe.Features.Budgets;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Features.Requests;

namespace TokensUsage.Probe.Features.Summary;

/// <summary>GET /api/summary, /api/timeseries, /api/projects (api-reference.md; D19).</summary>
internal static class SummaryEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/summary", GetSummaryAsync);
        app.MapGet("api/timeseries", GetTimeSeriesAsync);
        app.MapGet("api/projects", GetProjectsAsync);
    }

    private static async Task<IResult> GetSummaryAsync(
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        PeriodResolver periods,
        DataSourceResolver sources,
        UsageQueries queries,
        BreakdownService breakdown,
        BudgetService budgets,
        ExpensiveScanner scanner,
        RequestMapper mapper,
        CancellationToken ct)
    {
        var resolution = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (resolution.Error is { } error)
        {
            return error;
        }

        var filter = resolution.Filter;
        var today = periods.Today;
        var monthStart = PeriodResolver.MonthStart(today);
        var month = periods.Range(monthStart, today);
        // The series starts at the earlier of the month start and 29 days before today, so one
        // query covers both month-to-date and the 30-day list; on the 5th, today minus 29 falls in
        // the previous month and wins, while on the 31st the 1st is earlier than the 2nd and wins.
        var seriesFrom = monthStart < today.AddDays(-29) ? monthStart : today.AddDays(-29);

        // Current-month cost runs up to the end of the civil month, but only for the global
        // dashboard: a per-account/tool filter stops at today.
        var seriesTo = filter.IsEmpty ? PeriodResolver.MonthEnd(today) : today;
        var seriesRange = periods.Range(seriesFrom, seriesTo);

        // Independent query paths fan out concurrently; the budget read additionally needs the
        // monthly series for the global dashboard, so it waits for seriesTask inside its continuation.
        var seriesTask = Task.Run(
            () => queries.GetDailyAsync(seriesRange, project: null, filter, ct), ct);
        var modelsTask = Task.Run(() => breakdown.LoadGroupsAsync(
            month, BreakdownDimension.Model, filter, ct), ct);
        var projectsTask = Task.Run(() => breakdown.LoadGroupsAsync(
            month, BreakdownDimension.Project, filter, ct), ct);
        var attentionTask = Task.Run(() => scanner.ScanAsync(
            month, static c => c.AnyExpensive, limit: 5, includeAllRows: false, filter, ct), ct);
        var hasDataTask = Task.Run(() => queries.HasDataAsync(filter, ct), ct);
        var budgetTask = Task.Run(async () => await budgets.GetGlobalMonthlyAsync(today,
            filter.IsEmpty ? await seriesTask : null, ct), ct);

        // Awaiting all six tasks together surfaces a failure from any of them before the response
        // is built; the awaits that follow only read results that have already completed.
        await Task.WhenAll(seriesTask, modelsTask, projectsTask, attentionTask, hasDataTask, budgetTask);
        var series = await seriesTask;

        // Month totals stop at today even when the global series runs to the end of the month, so
        // future days never count; this cost is passed to BuildRows for both the model and the
        // project rows.
        var monthTotals = TotalsMath.SumDays(series, monthStart, today);
        var models = breakdown.BuildRows(BreakdownDimension.Model, await modelsTask, monthTotals.CostUsd);
        var projects = breakdown.BuildRows(BreakdownDimension.Project, await projectsTask, monthTotals.CostUsd);
        var attention = await attentionTask;
        // The scanner already keeps at most five expensive requests for the month, so this mapping
        // only turns each one into its response item.
        var requests = attention.Top.Select(item => mapper.ToItem(item)).ToList();

        // The two 7-day windows do not overlap (today-6 to today, and today-13 to today-7), and
        // the 30-day list is bounded at today, which drops any days past today from the global
        // series.
        var response = new SummaryResponse(
            Today: today,
            TodayTotals: TotalsMath.SumDays(series, today, today),
            YesterdayTotals: TotalsMath.SumDays(series, today.AddDays(-1), today.AddDays(-1)),
            Last7Days: TotalsMath.SumDays(series, today.AddDays(-6), today),
            Previous7Days: TotalsMath.SumDays(series, today.AddDays(-13), today.AddDays(-7)),
            MonthToDate: monthTotals,
            Last30Days: [.. series.Where(p => p.Date >= today.AddDays(-29) && p.Date <= today)],
            ModelsThisMonth: models,
            TopProjectsThisMonth: [.. projects.Take(5)],
            Attention: requests,
            MonthlyGlobalBudget: await budgetTask,
            HasData: await hasDataTask);

        return TypedResults.Ok<SummaryResponse>(response);
    }

    private static async Task<IResult> GetTimeSeriesAsync(
        [AsParameters] PeriodQuery query,
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        PeriodResolver periods,
        DataSourceResolver sources,
        UsageQueries queries,
        CancellationToken ct)
    {
        // The period is checked before the data source, so an invalid period returns its error
        // without resolving the filter.
        if (!periods.TryResolve(query, out var range, out var error))
        {
            return error;
        }

        var resolution = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (resolution.Error is { } sourceError)
        {
            return sourceError;
        }

        var (from, to) = (range.From, range.To);
        // Unlike the summary, this series runs exactly over the requested range, and the response
        // echoes that range's bounds.
        var points = await queries.GetDailyAsync(range, project: null, resolution.Filter, ct);
        var response = new TimeSeriesResponse(from, to, points);

        return TypedResults.Ok<TimeSeriesResponse>(response);
    }

    private static async Task<IResult> GetProjectsAsync(
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        DataSourceResolver sources,
        UsageQueries queries,
        CancellationToken ct)
    {
        var resolution = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (resolution.Error is { } error)
        {
            return error;
        }

        var rows = await queries.GetProjectsAsync(resolution.Filter, ct);
        // When Names.ProjectName returns null for a path, the raw path becomes the display name.
        var items = rows.Select(p =>
            new ProjectItem(p.Path, Names.ProjectName(p.Path) ?? p.Path, p.LastSeenUtc)).ToList();
        var response = new ProjectListResponse(items);

        return TypedResults.Ok<ProjectListResponse>(response);
    }
}
