/*
 * Runs the real Probe process against a temporary home of Claude Code logs and calls its HTTP API
 * as a client would. The nested Probe fixture writes the logs, an account file and one malformed
 * log, then starts the process once for the whole class. It waits until collection shows all three
 * requests, the account and the parse error. Every test reads that shared state, and the budget
 * and ignored-error tests remove what they add. Responses are decoded with the contracts'
 * source-generated JSON options.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TokensUsage.Contracts;
using TokensUsage.Probe.Tests.Infrastructure;

namespace TokensUsage.Probe.Tests;

/// <summary>
/// The usage API over the Probe as Program.cs builds it, reading Claude Code logs written into a
/// temporary home: three requests in two sessions (one fast with a 1-hour cache write, one
/// sidechain, one large Haiku prompt).
/// </summary>
public sealed class ApiTests(ApiTests.Probe probe) : IClassFixture<ApiTests.Probe>
{
    private static readonly JsonSerializerOptions Json = ContractsJsonContext.Default.Options;
    private HttpClient Client => probe.Client;

    /// <summary>
    /// Built from Enum.GetValues, so a new dimension, preset or filter is covered without editing a
    /// test.
    /// </summary>
    public static TheoryData<BreakdownDimension> Dimensions => new(Enum.GetValues<BreakdownDimension>());
    public static TheoryData<PeriodPreset> Presets => new(Enum.GetValues<PeriodPreset>());
    public static TheoryData<ExpensiveFilter> Filters => new(Enum.GetValues<ExpensiveFilter>());

    [Theory]
    [InlineData("api/summary")]
    [InlineData("api/timeseries")]
    [InlineData("api/projects")]
    [InlineData("api/sessions")]
    [InlineData("api/requests/expensive")]
    [InlineData("api/limits")]
    [InlineData("api/pricing")]
    [InlineData("api/providers")]
    [InlineData("api/export?format=json")]
    public async Task Data_routes_answer_with_and_without_a_data_source(string route)
    {
        // Picks the separator so that "api/export?format=json" becomes
        // "api/export?format=json&dataSource=…". Each route must answer with no source and with
        // the collected one, and answer 400 for id 999.
        var separator = route.Contains('?') ? '&' : '?';
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync(route)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"{route}{separator}dataSource={probe.SourceId}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync($"{route}{separator}dataSource=999")).StatusCode);
    }

    [Fact]
    public async Task Summary_counts_the_month_and_lists_the_expensive_requests()
    {
        var summary = await Get<SummaryResponse>("api/summary");
        Assert.True(summary.HasData);
        // The fixture timestamps all three requests recently, so they count both for the month and
        // for today.
        Assert.Equal(3, summary.MonthToDate.Requests);
        Assert.Equal(3, summary.TodayTotals.Requests);
        Assert.NotEmpty(summary.Attention);
        Assert.Contains(summary.ModelsThisMonth, r => r.Key == "claude-haiku-4-5");
    }

    [Theory]
    [MemberData(nameof(Presets))]
    public async Task Timeseries_resolves_every_period_preset(PeriodPreset preset)
    {
        var series = await Get<TimeSeriesResponse>($"api/timeseries?period={preset}");
        // Whatever window a preset covers, its points must add up to all three requests.
        Assert.Equal(3, series.Points.Sum(p => p.Totals.Requests));
    }

    [Fact]
    public async Task Projects_lists_each_project_path()
    {
        var projects = await Get<ProjectListResponse>("api/projects");
        // Paths come from each log line's cwd. Sorting makes the check independent of the order
        // the API returns.
        Assert.Equal(["/work/app", "/work/other"], projects.Items.Select(p => p.Path).Order());
    }

    [Theory]
    [MemberData(nameof(Dimensions))]
    public async Task Breakdown_answers_rows_for_every_dimension(BreakdownDimension dimension)
    {
        var breakdown = await Get<BreakdownResponse>($"api/breakdown?dimension={dimension}&period=Last7Days");
        // For every dimension, the rows must add up to the same three requests as the totals.
        Assert.Equal(3, breakdown.Totals.Requests);
        Assert.Equal(3, breakdown.Rows.Sum(r => r.Totals.Requests));
    }

    [Fact]
    public async Task Sessions_list_and_detail()
    {
        var list = await Get<SessionListResponse>("api/sessions?period=Last7Days");
        // Sessions s1 and s2 hold the three requests, and s3 holds only the malformed line. s1
        // holds r1 and r2, and an unknown session id answers 404.
        Assert.Equal(2, list.Total);
        var detail = await Get<SessionDetailResponse>("api/sessions/s1");
        Assert.Equal(2, detail.Requests.Count);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("api/sessions/none")).StatusCode);
    }

    [Theory]
    [MemberData(nameof(Filters))]
    public async Task Expensive_requests_answer_every_filter(ExpensiveFilter filter)
    {
        var response = await Get<ExpensiveRequestsResponse>($"api/requests/expensive?filter={filter}");
        Assert.Equal(filter, response.Filter);
        // The per-category counts do not depend on the filter. Only r1 is fast with a 1-hour cache
        // write, so under either of those filters it appears carrying both flags.
        Assert.Equal(1, response.CacheWrite1h.Requests);
        Assert.Equal(1, response.FastMode.Requests);
        if (filter is ExpensiveFilter.CacheWrite1h or ExpensiveFilter.FastMode)
            Assert.Contains(response.Items, i => i.Request.Flags.Contains(RequestFlag.CacheWrite1h) && i.Request.Flags.Contains(RequestFlag.FastMode));
    }

    [Theory]
    [InlineData("csv", "text/csv")]
    [InlineData("json", "application/json")]
    public async Task Export_writes_every_request(string format, string mediaType)
    {
        var response = await Client.GetAsync($"api/export?format={format}&period=Last7Days");
        Assert.Equal(mediaType, response.Content.Headers.ContentType?.MediaType);
        var body = await response.Content.ReadAsStringAsync();
        // Every exported request carries a project path under /work/, so the number of Split
        // pieces minus one counts the requests written.
        Assert.Equal(3, body.Split("/work/").Length - 1);
    }

    [Fact]
    public async Task Pricing_providers_sources_and_accounts_list_what_was_collected()
    {
        Assert.NotEmpty((await Get<PricingResponse>("api/pricing")).Models);
        Assert.Equal(3, (await Get<ProviderListResponse>("api/providers")).Items.Single(p => p.Provider == "anthropic").Requests);
        Assert.Contains((await Get<DataSourceListResponse>("api/sources")).Items, s => s.Id == probe.SourceId && s.Requests == 3);
        Assert.NotEmpty((await Get<AccountListResponse>("api/accounts")).Items);
    }

    [Fact]
    public async Task Budgets_are_added_listed_and_deleted()
    {
        // "/work/app/" is stored without its trailing slash. A 0.01 dollar monthly limit is
        // already exceeded by the requests logged under /work/app.
        var saved = await Client.PostAsJsonAsync("api/budgets",
            new BudgetUpsertRequest(BudgetScope.Project, "/work/app/", BudgetPeriod.Monthly, 0.01m), Json);
        var item = (await saved.Content.ReadFromJsonAsync<BudgetItem>(Json))!;
        Assert.Equal("/work/app", item.ProjectPath);
        Assert.Equal(BudgetLevel.Exceeded, item.Level);
        Assert.Contains((await Get<BudgetListResponse>("api/budgets")).Items, b => b.Id == item.Id);
        // Deleting once answers 204 and a second time 404. A blank project path is refused with
        // 400.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"api/budgets/{item.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync($"api/budgets/{item.Id}")).StatusCode);
        var refused = await Client.PostAsJsonAsync("api/budgets",
            new BudgetUpsertRequest(BudgetScope.Project, "", BudgetPeriod.Daily, 5m), Json);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task Collection_status_scan_and_ignore()
    {
        var status = await Get<CollectionStatusResponse>("api/collection/status");
        Assert.Equal(3, status.Requests);
        Assert.Contains(status.Sources, s => s.DataSourceId == probe.SourceId && s.Tool == DataSourceTool.ClaudeCode);
        Assert.NotNull(status.Statusline);
        Assert.False(status.Otlp.Enabled);

        // A scan with no body and a scan naming one source are both accepted (202).
        Assert.Equal(HttpStatusCode.Accepted, (await Client.PostAsync("api/collection/scan", null)).StatusCode);
        var one = await Client.PostAsJsonAsync("api/collection/scan", new CollectionScanRequest(probe.SourceId, null), Json);
        Assert.Equal(HttpStatusCode.Accepted, one.StatusCode);

        // The single error comes from the malformed s3 log. It is addressed by source, path, code
        // and line.
        var error = status.Sources.SelectMany(s => s.Errors).Single();
        var request = new IgnoredErrorRequest(probe.SourceId, error.Path, error.Code, error.Line);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.PostAsJsonAsync("api/collection/ignored-errors", request, Json)).StatusCode);
        Assert.True((await Get<CollectionStatusResponse>("api/collection/status")).Sources.SelectMany(s => s.Errors).Single().Ignored);
        // The first unignore answers 204 and a repeat answers 404. Ignoring with a code the error
        // does not have finds nothing.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.SendAsync(Unignore(request))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.SendAsync(Unignore(request))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsJsonAsync("api/collection/ignored-errors", request with { Code = "other" }, Json)).StatusCode);

        // A DELETE with a JSON body needs SendAsync, since DeleteAsync takes no content.
        static HttpRequestMessage Unignore(IgnoredErrorRequest request) =>
            new(HttpMethod.Delete, "api/collection/ignored-errors") { Content = JsonContent.Create(request, options: Json) };
    }

    [Fact]
    public async Task Statusline_script_posts_a_reading_that_limits_then_show()
    {
        var setup = (await Get<CollectionStatusResponse>("api/collection/status")).Statusline!;
        Assert.True(setup.ScriptInstalled);
        // No reading arrives until this test runs the installed script, which no other test in the
        // class does.
        Assert.Null(setup.LastReceivedAt);
        var payload = JsonSerializer.Serialize(new
        {
            transcript_path = probe.TranscriptPath,
            model = new { display_name = "Opus" },
            rate_limits = new { five_hour = new { used_percentage = 42, resets_at = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() } },
        });
        // The command from the setup response runs through cmd.exe on Windows and sh elsewhere.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", ["/c", setup.Command])
            : new ProcessStartInfo("sh", ["-c", setup.Command]);
        start.RedirectStandardInput = start.RedirectStandardOutput = true;
        using var script = Process.Start(start)!;
        await script.StandardInput.WriteAsync(payload);
        // Closing stdin ends the input so the script can finish reading the payload. It must print
        // the product name and the model's display name.
        script.StandardInput.Close();
        Assert.Equal("TokensUsage | Opus", (await script.StandardOutput.ReadToEndAsync()).Trim());
        await script.WaitForExitAsync();

        var limits = await Get<LimitsResponse>("api/limits");
        // The posted used_percentage of 42 must appear as an account's official five-hour reading,
        // and the status must now hold a receive time.
        Assert.Contains(limits.Accounts, a => a.Official?.FiveHour.UsedPercentage == 42);
        Assert.NotNull((await Get<CollectionStatusResponse>("api/collection/status")).Statusline!.LastReceivedAt);
    }

    /// <summary>
    /// Fails on any status other than 200 before decoding, so a server error shows as a status
    /// mismatch rather than a JSON error.
    /// </summary>
    private async Task<T> Get<T>(string route)
    {
        var response = await Client.GetAsync(route);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>The Probe process over a temporary data directory and a temporary home of Claude Code logs
    /// (and one malformed file).</summary>
    public sealed class Probe : IAsyncLifetime
    {
        private ProbeProcess _process = null!;

        public HttpClient Client => _process.Client;
        public long SourceId { get; private set; }
        public string TranscriptPath { get; private set; } = "";

        public async Task InitializeAsync()
        {
            var home = ProbeProcess.NewDirectory("home");
            // Gives collection an account to report, which the wait below requires before any test
            // runs.
            File.WriteAllText(Path.Combine(home, ".claude.json"),
                """{"oauthAccount":{"accountUuid":"6f1c1b54-5a0e-4a43-9d3e-2b8f3c1a7d10","organizationUuid":"0b7e5a9d-1c2f-4e3a-8b6d-5f4e3d2c1b0a","billingType":"stripe_subscription"}}""");
            // s1's transcript path is kept because the statusline payload refers to it.
            TranscriptPath = TestLogs.WriteClaude(home, "-work-app", "s1",
                Line("s1", "r1", "claude-opus-4-6", "/work/app", 1000, fast: true),
                Line("s1", "r2", "claude-sonnet-4-5", "/work/app", 1000, sidechain: true));
            TestLogs.WriteClaude(home, "-work-other", "s2", Line("s2", "r3", "claude-haiku-4-5", "/work/other", 150_000));
            // This file holds only "{ not json" and yields the one collection error the ignore
            // test works with.
            TestLogs.WriteClaude(home, "-work-bad", "s3", "{ not json");
            _process = await ProbeProcess.StartAsync(ProbeProcess.NewDirectory("data"), home);
            // SourceId stays 0 until a source reports all three requests, which keeps the loop
            // polling. The loop also needs an account and at least one file error.
            await ProbeProcess.Until(async () =>
            {
                var sources = await Client.GetFromJsonAsync<DataSourceListResponse>("api/sources", Json);
                SourceId = sources!.Items.FirstOrDefault(s => s.Requests == 3)?.Id ?? 0;
                return SourceId > 0 && (await Client.GetFromJsonAsync<AccountListResponse>("api/accounts", Json))!.Items.Count > 0
                    && (await Client.GetFromJsonAsync<CollectionStatusResponse>("api/collection/status", Json))!.Sources.Any(s => s.Errors.Count > 0);
            }, "the test logs and account to be collected");
        }

        /// <summary>
        /// A fast line also carries 2000 cache-creation tokens, all written to the 1-hour cache. A
        /// sidechain line carries an agent id.
        /// </summary>
        private static string Line(string session, string request, string model, string cwd, long input,
            bool fast = false, bool sidechain = false) =>
            JsonSerializer.Serialize(new
            {
                type = "assistant", timestamp = TestLogs.Recent(1), sessionId = session, requestId = request, cwd,
                gitBranch = "main", isSidechain = sidechain, agentId = sidechain ? "agent-1" : null,
                message = new
                {
                    id = "m-" + request, model,
                    usage = fast
                        ? (object)new { input_tokens = input, output_tokens = 500, speed = "fast", cache_creation_input_tokens = 2000, cache_creation = new { ephemeral_1h_input_tokens = 2000 } }
                        : new { input_tokens = input, output_tokens = 500 },
                },
            });

        public async Task DisposeAsync() => await _process.DisposeAsync();
    }
}
