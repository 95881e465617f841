using System.Net;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Tests;

public class RuleTests
{
    /// <summary>
    /// A preset name is matched regardless of case ("last7days"), and it wins over from/to. from/to
    /// are used only when there is no period. An unknown name or no input at all falls back to
    /// MonthToDate.
    /// </summary>
    [Theory]
    [InlineData("last7days", null, null, "period=Last7Days")]
    [InlineData("All", "2025-01-01", "2025-01-31", "period=All")]
    [InlineData(null, "2025-01-01", "2025-01-31", "from=2025-01-01&to=2025-01-31")]
    [InlineData("bogus", null, null, "period=MonthToDate")]
    [InlineData(null, null, null, "period=MonthToDate")]
    public void PeriodRange_reads_the_address_into_the_Probe_query(string? period, string? from, string? to, string query) =>
        Assert.Equal(query, PeriodRange.FromQuery(period, from, to).ToApiQuery());

    /// <summary>
    /// Validate returns a text key, or null when the range is accepted. 2024-01-01..2024-12-31 is
    /// 366 days counting both ends, while 2024-01-01..2025-01-01 is 367, so the day limit lies
    /// between those two lengths.
    /// </summary>
    [Theory]
    [InlineData(null, "2025-01-31", "PeriodErrorRequired")]
    [InlineData("2025-13-01", "2025-01-31", "PeriodErrorInvalidDate")]
    [InlineData("2025-02-01", "2025-01-31", "PeriodErrorInverted")]
    [InlineData("2024-01-01", "2025-01-01", "PeriodErrorTooLong")]
    [InlineData("2024-01-01", "2024-12-31", null)]
    public void PeriodRange_validates_a_custom_range(string? from, string? to, string? key) =>
        Assert.Equal(key, PeriodRange.Validate(from, to, out _, out _));

    /// <summary>
    /// 200, 201 and 202 all count as Ok. 400, 404 and 409 each keep their own status, and 500
    /// becomes Failed.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, ApiStatus.Ok)]
    [InlineData(HttpStatusCode.Created, ApiStatus.Ok)]
    [InlineData(HttpStatusCode.Accepted, ApiStatus.Ok)]
    [InlineData(HttpStatusCode.BadRequest, ApiStatus.BadRequest)]
    [InlineData(HttpStatusCode.NotFound, ApiStatus.NotFound)]
    [InlineData(HttpStatusCode.Conflict, ApiStatus.Conflict)]
    [InlineData(HttpStatusCode.InternalServerError, ApiStatus.Failed)]
    public void ApiResult_maps_the_status(HttpStatusCode code, ApiStatus status) =>
        Assert.Equal(status, ApiResult<object>.StatusOf(code));

    [Fact]
    public async Task ApiClient_reports_no_answer_as_Unavailable_and_a_refusal_with_its_detail()
    {
        var down = new HttpClient(new Down()) { BaseAddress = new Uri("http://localhost/") };
        // A handler that throws HttpRequestException must come back as an Unavailable result, not
        // as an exception.
        Assert.Equal(ApiStatus.Unavailable, (await new UsageApiClient(down, new DataSourceState(down)).GetSummaryAsync(default)).Status);

        var probe = new HttpClient(new FakeProbe()) { BaseAddress = new Uri("http://localhost/") };
        var missing = await new UsageApiClient(probe, new DataSourceState(probe)).GetSessionAsync("x", default);
        // A refusal keeps the server's problem detail, here "no route" for an unknown session.
        Assert.Equal((ApiStatus.NotFound, "no route"), (missing.Status, missing.ProblemDetail));
    }

    [Fact]
    public void ActivityCalendar_window_starts_on_a_Monday_within_the_Probe_span()
    {
        // The window for 2025-05-20 must start on a Monday and span between 360 and
        // PeriodRange.MaxDays days.
        var window = ActivityCalendar.Window(new DateOnly(2025, 5, 20));
        Assert.Equal(DayOfWeek.Monday, window.Start.DayOfWeek);
        Assert.InRange(window.Days, 360, PeriodRange.MaxDays);
        // Each month label sits on the column whose first-row day falls between 1 and 7, the first
        // week of its month.
        Assert.All(ActivityCalendar.MonthLabelColumns(window), col => Assert.InRange(window.CellDate(col, 0).Day, 1, 7));
        var months = ActivityCalendar.MonthTotals(window, new decimal[window.Days], new decimal[window.Days]).ToList();
        // With all-zero days, the first and last months are partial and the second month is
        // complete.
        Assert.True(months[0].Partial && months[^1].Partial && !months[1].Partial);
    }

    [Fact]
    public void ActivityCalendar_levels_are_quarters_of_the_busiest_day() =>
        Assert.Equal([0, 1, 2, 3, 4, 4], ActivityCalendar.Levels([0m, 1m, 5m, 7m, 8m, 10m]));

    /// <summary>
    /// Throws on every send, like a server that cannot be reached.
    /// </summary>
    private sealed class Down : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("refused");
    }
}
