/*
 * Stands in for the Probe's HTTP API in dashboard component tests. SendAsync records each call and
 * answers 400 with problem JSON when an enum query value is unknown. Otherwise it maps method and
 * path to canned contract responses serialized with ContractsJsonContext, and anything unmatched
 * gets 404. Sources and Budgets are lists tests can seed or inspect, and POST api/budgets adds to
 * Budgets. WebTest registers the dashboard services over an HttpClient built on this handler, so
 * after rendering a test can read Probe.Calls.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Tests;

/// <summary>
/// Answers the dashboard's calls as the Probe does: JSON of the contracts, 400 problem JSON for a
/// period, dimension, filter or tool name the Probe does not know, 404 for unknown routes.
/// </summary>
public sealed class FakeProbe : HttpMessageHandler
{
    /// <summary>
    /// Responses are serialized with the contract's own type metadata.
    /// </summary>
    private static readonly ContractsJsonContext Json = ContractsJsonContext.Default;
    /// <summary>
    /// A fixed day keeps every date in the responses the same on each run.
    /// </summary>
    private static readonly DateOnly Today = new(2025, 5, 20);

    /// <summary>
    /// Query holds the raw query string with its leading '?', so tests can check exact parameters.
    /// </summary>
    public List<(HttpMethod Method, string Path, string Query, string Body)> Calls { get; } = [];

    public List<DataSourceItem> Sources { get; } =
    [
        new(1, DataSourceTool.ClaudeCode, "Claude", "/home/u/.claude", DataSourceOrigin.Detected, true, true, 10, null),
        new(2, DataSourceTool.Codex, "Codex", "/home/u/.codex", DataSourceOrigin.Detected, true, true, 5, null),
    ];

    public List<BudgetItem> Budgets { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // The leading slash is removed so paths match the route patterns such as "api/sources".
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
        Calls.Add((request.Method, path, request.RequestUri.Query, body));

        // A missing parameter passes and a present one matches case-insensitively, so tool=codex
        // passes, and an unknown name fails before any route, even one that ignores it.
        if (!Known<PeriodPreset>(query["period"]) || !Known<BreakdownDimension>(query["dimension"])
            || !Known<ExpensiveFilter>(query["filter"]) || !Known<DataSourceTool>(query["tool"]))
            return Problem(HttpStatusCode.BadRequest, "unknown value");

        // One totals value and one breakdown row are shared by every response.
        var totals = new UsageTotals(1.5m, 1000, 200, 0, 0, 3, 0, 0);
        var row = new BreakdownRow("claude-sonnet-4-5", "", totals, 1m);
        // Method and path must both match exactly, and an unlisted pair falls through to 404.
        return (request.Method.Method, path) switch
        {
            ("GET", "api/sources") => Ok(new DataSourceListResponse(Sources), Json.DataSourceListResponse),
            ("GET", "api/providers") => Ok(new ProviderListResponse([new("anthropic", 3)]), Json.ProviderListResponse),
            ("GET", "api/accounts") => Ok(new AccountListResponse([]), Json.AccountListResponse),
            ("GET", "api/projects") => Ok(new ProjectListResponse([new("/w/app", "app", DateTimeOffset.UnixEpoch)]), Json.ProjectListResponse),
            ("GET", "api/budgets") => Ok(new BudgetListResponse(Budgets), Json.BudgetListResponse),
            ("POST", "api/budgets") => Ok(Saved(JsonSerializer.Deserialize(body, Json.BudgetUpsertRequest)!), Json.BudgetItem, HttpStatusCode.Created),
            ("GET", "api/summary") => Ok(new SummaryResponse(Today, totals, totals, totals, totals, totals, [new(Today, totals)], [row], [row], [], null!, true), Json.SummaryResponse),
            ("GET", "api/timeseries") => Ok(new TimeSeriesResponse(Today.AddDays(-1), Today, [new(Today, totals)]), Json.TimeSeriesResponse),
            ("GET", "api/breakdown") => Ok(new BreakdownResponse(Enum.Parse<BreakdownDimension>(query["dimension"]!), Today, Today, totals, [row]), Json.BreakdownResponse),
            ("GET", "api/sessions") => Ok(new SessionListResponse(Today, Today, 0, []), Json.SessionListResponse),
            ("GET", "api/requests/expensive") => Ok(new ExpensiveRequestsResponse(Today, Today, Enum.Parse<ExpensiveFilter>(query["filter"] ?? "All"),
                new(0, 0, null), new(0, 0, null), new(0, 0, null), []), Json.ExpensiveRequestsResponse),
            ("GET", "api/limits") => Ok(new LimitsResponse(Today, DateTimeOffset.UnixEpoch, []), Json.LimitsResponse),
            ("GET", "api/pricing") => Ok(new PricingResponse("2025.05", Today, "https://example.invalid", Today, [], 1m, 10m, []), Json.PricingResponse),
            ("GET", "api/collection/status") => Ok(new CollectionStatusResponse("1.0", "box", "http://127.0.0.1:47800", DateTimeOffset.UnixEpoch, 0, 0, [],
                new BackupStatus(null, null, 0, null), null, new OtlpStatus(false, "", null, 0, 0, 0, 0)), Json.CollectionStatusResponse),
            ("POST", "api/collection/scan") => new HttpResponseMessage(HttpStatusCode.Accepted),
            ("GET", "api/health") => Ok(new HealthResponse("ok", "1.0", "box", DateTimeOffset.UnixEpoch), Json.HealthResponse),
            _ => Problem(HttpStatusCode.NotFound, "no route"),
        };
    }

    private BudgetItem Saved(BudgetUpsertRequest r)
    {
        // Ids follow the list count, so saves into an empty list get 1, 2, 3 in order; a null
        // ProjectPath is stored as "".
        var item = new BudgetItem(Budgets.Count + 1, r.Scope, r.ProjectPath ?? "", "", r.Period, r.LimitUsd, 0, 0, BudgetLevel.Ok, Today, Today, null);
        Budgets.Add(item);
        return item;
    }

    private static bool Known<T>(string? name) where T : struct, Enum =>
        name is null || Enum.GetNames<T>().Contains(name, StringComparer.OrdinalIgnoreCase);

    private static HttpResponseMessage Ok<T>(T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> info, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(JsonSerializer.Serialize(value, info), Encoding.UTF8, "application/json") };

    /// <summary>
    /// The $$ raw string makes single braces literal, and {{...}} interpolates; a 400 gives
    /// "status":400.
    /// </summary>
    private static HttpResponseMessage Problem(HttpStatusCode code, string detail) =>
        new(code) { Content = new StringContent($$"""{"title":"x","status":{{(int)code}},"detail":"{{detail}}"}""", Encoding.UTF8, "application/problem+json") };
}

/// <summary>A bUnit context with the dashboard's services, as Program.cs registers them, over a <see cref="FakeProbe"/>.</summary>
public abstract class WebTest : BunitContext
{
    /// <summary>
    /// Each test instance gets its own handler, so Calls and Budgets start empty.
    /// </summary>
    protected FakeProbe Probe { get; } = new();

    protected WebTest()
    {
        // Loose mode lets unplanned JS interop calls return default values instead of failing the
        // render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLocalization();
        // The single HttpClient sends every dashboard call through Probe.
        Services.AddSingleton(new HttpClient(Probe) { BaseAddress = new Uri("http://localhost/") });
        Services.AddScoped<UsageFormat>();
        Services.AddScoped<UsageLabels>();
        Services.AddScoped<UsageApiClient>();
        Services.AddScoped<DataSourceState>();
        Services.AddScoped<BudgetAlertState>();
        Services.AddScoped<PricingInfo>();
    }

    /// <summary>The text a rendered component shows.</summary>
    protected static string Shown(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> component) =>
        string.Concat(component.Nodes.Select(n => n.TextContent));

    /// <summary>A text as the page shows it in the test's culture.</summary>
    protected string Text(string key, params object[] args) =>
        Services.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<SharedResource>>()[key, args].Value;
}
