using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using TokensUsage.Contracts;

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
        Assert.Equal(3, series.Points.Sum(p => p.Totals.Requests));
    }

    [Fact]
    public async Task Projects_lists_each_project_path()
    {
        var projects = await Get<ProjectListResponse>("api/projects");
        Assert.Equal(["/work/app", "/work/other"], projects.Items.Select(p => p.Path).Order());
    }

    [Theory]
    [MemberData(nameof(Dimensions))]
    public async Task Breakdown_answers_rows_for_every_dimension(BreakdownDimension dimension)
    {
        var breakdown = await Get<BreakdownResponse>($"api/breakdown?dimension={dimension}&period=Last7Days");
        Assert.Equal(3, breakdown.Totals.Requests);
        Assert.Equal(3, breakdown.Rows.Sum(r => r.Totals.Requests));
    }

    [Fact]
    public async Task Sessions_list_and_detail()
    {
        var list = await Get<SessionListResponse>("api/sessions?period=Last7Days");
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
        Assert.Equal(3, body.Split("claude-local").Length - 1);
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
        var saved = await Client.PostAsJsonAsync("api/budgets",
            new BudgetUpsertRequest(BudgetScope.Project, "/work/app/", BudgetPeriod.Monthly, 0.01m), Json);
        var item = (await saved.Content.ReadFromJsonAsync<BudgetItem>(Json))!;
        Assert.Equal("/work/app/", item.ProjectPath);
        Assert.Equal(BudgetLevel.Exceeded, item.Level);
        Assert.Contains((await Get<BudgetListResponse>("api/budgets")).Items, b => b.Id == item.Id);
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

        Assert.Equal(HttpStatusCode.Accepted, (await Client.PostAsync("api/collection/scan", null)).StatusCode);
        var one = await Client.PostAsJsonAsync("api/collection/scan", new CollectionScanRequest(probe.SourceId, null), Json);
        Assert.Equal(HttpStatusCode.Accepted, one.StatusCode);

        var unknown = new IgnoredErrorRequest(probe.SourceId, "projects/none.jsonl", "invalid_json", null);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsJsonAsync("api/collection/ignored-errors", unknown, Json)).StatusCode);
        var unignore = new HttpRequestMessage(HttpMethod.Delete, "api/collection/ignored-errors") { Content = JsonContent.Create(unknown, options: Json) };
        Assert.Equal(HttpStatusCode.NotFound, (await Client.SendAsync(unignore)).StatusCode);
    }

    [Fact]
    public async Task Statusline_reading_is_stored_and_shown_in_limits()
    {
        var resetsAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var payload = $$"""
            {"transcript_path": {{JsonSerializer.Serialize(probe.TranscriptPath)}},
             "rate_limits": {"five_hour": {"used_percentage": 42, "resets_at": {{resetsAt}}}}}
            """;
        var posted = await Client.PostAsync("api/statusline", new StringContent(payload, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.NoContent, posted.StatusCode);

        var limits = await Get<LimitsResponse>("api/limits");
        Assert.Contains(limits.Accounts, a => a.Official?.FiveHour.UsedPercentage == 42);
    }

    private async Task<T> Get<T>(string route)
    {
        var response = await Client.GetAsync(route);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>The Probe over a temporary data directory and a temporary home of Claude Code logs.</summary>
    public sealed class Probe : IAsyncLifetime
    {
        private readonly string _root = Directory.CreateTempSubdirectory("tokensusage-api-").FullName;
        private WebApplicationFactory<TokensUsage.Probe.Collection.ClaudeHistoryCollector>? _factory;

        public HttpClient Client { get; private set; } = null!;
        public long SourceId { get; private set; }
        public string TranscriptPath => Path.Combine(_root, "home", ".claude", "projects", "-work-app", "s1.jsonl");

        public async Task InitializeAsync()
        {
            var home = Path.Combine(_root, "home");
            Directory.CreateDirectory(Path.GetDirectoryName(TranscriptPath)!);
            File.WriteAllText(Path.Combine(home, ".claude.json"),
                """{"oauthAccount":{"accountUuid":"6f1c1b54-5a0e-4a43-9d3e-2b8f3c1a7d10","organizationUuid":"0b7e5a9d-1c2f-4e3a-8b6d-5f4e3d2c1b0a","billingType":"stripe_subscription"}}""");
            var now = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
            File.WriteAllLines(TranscriptPath,
            [
                Line(now, "s1", "r1", "claude-opus-4-6", "/work/app", """"speed":"fast","cache_creation":{"ephemeral_5m_input_tokens":0,"ephemeral_1h_input_tokens":2000},"cache_creation_input_tokens":2000"""),
                Line(now, "s1", "r2", "claude-sonnet-4-5", "/work/app", "", sidechain: true),
            ]);
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(TranscriptPath)!, "s2.jsonl"),
                [Line(now, "s2", "r3", "claude-haiku-4-5", "/work/other", "", input: 150_000)]);

            Environment.SetEnvironmentVariable("TOKENSUSAGE_HOME_DIR", home);
            _factory = new WebApplicationFactory<TokensUsage.Probe.Collection.ClaudeHistoryCollector>()
                .WithWebHostBuilder(b => b.UseSetting("TokensUsage:DataDirectory", Path.Combine(_root, "data")));
            Client = _factory.CreateClient();
            for (var i = 0; i < 100; i++)
            {
                var sources = await Client.GetFromJsonAsync<DataSourceListResponse>("api/sources", ContractsJsonContext.Default.Options);
                if (sources!.Items.FirstOrDefault(s => s.Requests == 3) is { } source
                    && (await Client.GetFromJsonAsync<AccountListResponse>("api/accounts", ContractsJsonContext.Default.Options))!.Items.Count > 0)
                {
                    SourceId = source.Id;
                    return;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException("The Probe did not collect the test logs.");
        }

        private static string Line(string timestamp, string session, string request, string model, string cwd,
            string extraUsage, bool sidechain = false, int input = 1000) =>
            $$"""{"type":"assistant","timestamp":"{{timestamp}}","sessionId":"{{session}}","requestId":"{{request}}","cwd":"{{cwd}}","gitBranch":"main","isSidechain":{{(sidechain ? "true" : "false")}},"agentId":"{{(sidechain ? "agent-1" : "")}}","message":{"id":"m-{{request}}","model":"{{model}}","usage":{"input_tokens":{{input}},"output_tokens":500{{(extraUsage.Length > 0 ? "," + extraUsage : "")}}}}}""";

        public async Task DisposeAsync()
        {
            Client.Dispose();
            if (_factory is not null) await _factory.DisposeAsync();
            try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
        }
    }
}
