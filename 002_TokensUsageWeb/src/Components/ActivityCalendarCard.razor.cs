using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// The trailing yearly activity grid: one square per day over the last year, a Cost / Tokens toggle,
/// an accessible description and a data table for keyboard and screen-reader users. It owns its own
/// window of history.
/// </summary>
public partial class ActivityCalendarCard : IDisposable
{
    /// <summary>Design-unit side of a cell.</summary>
    private const int Cell = 12;

    /// <summary>Design-unit pitch of a cell, including its gap.</summary>
    private const int Pitch = 15;

    /// <summary>Design-unit left margin reserved for the weekday labels.</summary>
    private const int LeftMargin = 34;

    /// <summary>Design-unit top margin reserved for the month labels.</summary>
    private const int TopMargin = 18;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private UsageFormat Format { get; set; } = null!;
    [Inject] private UsageApiClient Api { get; set; } = null!;

    /// <summary>The calendar's own "today" — component state rather than a clock read at render.</summary>
    [Parameter, EditorRequired] public DateOnly Today { get; set; }

    /// <summary>Lifecycle state of the only call this card makes.</summary>
    private ApiResult<TimeSeriesResponse>? result;

    /// <summary>The prebuilt frame, or <c>null</c> while it is not yet available.</summary>
    private Data? data;

    /// <summary>The inline SVG, already encoded, or empty while there is no frame to draw.</summary>
    private MarkupString svg;

    /// <summary>Which measure the grid is currently drawn for.</summary>
    private ActivityMeasure measure = ActivityMeasure.Cost;

    /// <summary>Cancels the in-flight request when the card is disposed or superseded.</summary>
    private CancellationTokenSource? cts;

    /// <summary>Orders overlapping calls, so a superseded one can never overwrite a newer result.</summary>
    private int generation;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>One request for the trailing year; every ready state paints the same frame.</summary>
    private async Task LoadAsync()
    {
        // The previous request is cancelled before the new token is created, so at most one
        // request is in flight; retry goes through this same path.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        // Bumping the counter before the await lets a finished call find out whether a later
        // LoadAsync (a retry) has started since, and then drop its outcome.
        var mine = ++generation;
        result = null;
        data = null;
        StateHasChanged();

        var window = ActivityCalendar.Window(Today);
        var range = new PeriodRange(
            null,
            window.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            window.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var outcome = await Api.GetTimeSeriesAsync(range, cts.Token);
        // A superseded call returns without touching result or data, so an older response that
        // finishes late can never overwrite the newer request's state.
        if (mine != generation)
        {
            return;
        }
        result = outcome;
        data = outcome.Status is ApiStatus.Ok && outcome.Value is { } response
            ? Build(window, response)
            : null;
        // The SVG is built once per load or measure switch, not on every render.
        Render();
    }

    /// <summary>Switches the measure the grid is drawn for and repaints.</summary>
    private void Pick(ActivityMeasure picked)
    {
        measure = picked;
        // Only the SVG is redrawn here; the month rows in data already hold both cost and tokens,
        // so they need no rebuild.
        Render();
    }

    /// <summary>
    /// Spreads the per-day points over the fixed window, stringifies the months, and returns
    /// <c>null</c> when nothing at all was spent or used.
    /// </summary>
    private Data? Build(ActivityWindow window, TimeSeriesResponse response)
    {
        // Days missing from the response are left empty.
        var byDate = new Dictionary<DateOnly, UsageTotals>();
        foreach (var point in response.Points)
        {
            // Points outside the window are dropped, and a later point for the same date replaces
            // an earlier one.
            if (point.Date >= window.Start && point.Date <= window.End)
            {
                byDate[point.Date] = point.Totals;
            }
        }
        // A window in which every day is zero counts as having no frame at all, so the card shows
        // the empty message rather than a blank grid.
        if (!byDate.Values.Any(t => t.CostUsd > 0m || t.TotalTokens > 0 || t.Requests > 0))
        {
            return null;
        }

        var cost = new decimal[window.Days];
        var tokens = new decimal[window.Days];
        for (var i = 0; i < window.Days; i++)
        {
            if (byDate.TryGetValue(window.Start.AddDays(i), out var totals))
            {
                cost[i] = totals.CostUsd;
                tokens[i] = totals.TotalTokens;
            }
        }

        // The reversed order puts the most recent month first in the screen-reader table.
        var rows = ActivityCalendar.MonthTotals(window, cost, tokens)
            .Reverse()
            .Select(m =>
            {
                var month = new DateOnly(m.Year, m.Month, 1).ToString("MMM yyyy", CultureInfo.CurrentCulture);
                return new MonthRow(
                    m.Partial ? L["ActivityPartialMonth", month].Value : month,
                    Format.Usd(m.Cost),
                    Format.TokensFull((long)m.Tokens));
            })
            .ToList();
        return new Data(window, cost, tokens, rows);
    }

    /// <summary>Draws the grid into an encoded inline SVG, or clears it while there is no frame.</summary>
    private void Render() =>
        svg = data is null ? default : new MarkupString(BuildSvg(data));

    /// <summary>A cell's value in the format its measure uses — also the measure-aware cell text.</summary>
    private string FormatValue(decimal value) =>
        measure == ActivityMeasure.Cost ? Format.Usd(value) : Format.Tokens((long)value);

    /// <summary>
    /// An inline SVG: a labelled root with a real description, titled day cells, and every colour
    /// behind a class.
    /// </summary>
    private string BuildSvg(Data d)
    {
        var values = measure == ActivityMeasure.Cost ? d.Cost : d.Tokens;
        var levels = ActivityCalendar.Levels(values);
        var window = d.Window;
        // The width is computed from the window, e.g. 53 weeks gives 34 + 53 × 15 = 829 units. The
        // height is fixed for seven rows below the month labels.
        var width = LeftMargin + window.Weeks * Pitch;
        const int Height = 123;

        var busyDays = values.Count(v => v > 0m);
        // IndexOf returns the first index holding the maximum, so when several days share the
        // peak, the earliest date is reported.
        var peak = Array.IndexOf(values, values.Max());
        var label = busyDays == 0
            ? L["ActivityNoUse"].Value
            : L["ActivitySummary",
                Format.Plural("DayCount", busyDays),
                FormatValue(values.Sum()),
                FormatValue(values[peak]),
                Format.Date(window.Start.AddDays(peak))].Value;
        var svg = new StringBuilder();
        // Invariant culture keeps coordinates as plain digits. The label and the titles are
        // HTML-encoded because they carry localized and formatted text.
        svg.Append(CultureInfo.InvariantCulture,
            $"<svg class=\"activity-svg\" role=\"img\" aria-label=\"{WebUtility.HtmlEncode(label)}\" width=\"{width}\" height=\"{Height}\" viewBox=\"0 0 {width} {Height}\">");

        // Only three weekday labels, on Mon/Wed/Fri — on a 12px grid every row cannot be labelled.
        var days = CultureInfo.CurrentCulture.DateTimeFormat;
        foreach (var row in new[] { 0, 2, 4 })
        {
            // Row 0 is Monday: (row + 1) % 7 maps rows 0, 2 and 4 to DayOfWeek 1, 3 and 5.
            // Trimming a trailing dot drops the abbreviation mark some cultures add.
            var day = days.GetAbbreviatedDayName((DayOfWeek)((row + 1) % 7)).TrimEnd('.');
            svg.Append(CultureInfo.InvariantCulture, $"<text class=\"activity-label\" x=\"0\" y=\"{TopMargin + row * Pitch + Cell - 1}\">{WebUtility.HtmlEncode(day)}</text>");
        }

        foreach (var col in ActivityCalendar.MonthLabelColumns(window))
        {
            var month = days.GetAbbreviatedMonthName(window.CellDate(col, 0).Month).TrimEnd('.');
            svg.Append(CultureInfo.InvariantCulture, $"<text class=\"activity-label\" x=\"{LeftMargin + col * Pitch}\" y=\"11\">{WebUtility.HtmlEncode(month)}</text>");
        }

        for (var week = 0; week < window.Weeks; week++)
        {
            for (var row = 0; row < 7; row++)
            {
                // Cells fill column by column, seven days per week column, so index 10 is week 1,
                // row 3. The final column may be partial, and the break stops at the last day in
                // the window.
                var index = week * 7 + row;
                if (index >= window.Days)
                {
                    break;
                }
                var date = window.Start.AddDays(index);
                var title = $"{Format.Date(date)}: {FormatValue(values[index])}";
                svg.Append(CultureInfo.InvariantCulture, $"<rect class=\"activity-cell lvl-{levels[index]}\" data-date=\"{date:yyyy-MM-dd}\" data-level=\"{levels[index]}\" x=\"{LeftMargin + week * Pitch}\" y=\"{TopMargin + row * Pitch}\" width=\"{Cell}\" height=\"{Cell}\" rx=\"2\"><title>{WebUtility.HtmlEncode(title)}</title></rect>");
            }
        }
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>One accessible month row, already formatted for rendering.</summary>
    private sealed record MonthRow(string Label, string CostText, string TokensText);

    /// <summary>One prebuilt yearly frame.</summary>
    private sealed record Data(
        ActivityWindow Window,
        decimal[] Cost,
        decimal[] Tokens,
        IReadOnlyList<MonthRow> Months);

    /// <summary>Disposes the in-flight request when the card is removed from the page.</summary>
    public void Dispose()
    {
        // Cancelling on dispose lets a pending request stop once the card has left the page.
        cts?.Cancel();
        cts?.Dispose();
    }
}
