/*
 * Builds each request URL from a route, an optional period query and name/value pairs, then sends
 * it through one shared SendAsync that maps the HTTP status to an ApiStatus and reads either the
 * typed body or the problem's detail. Data calls go through Data, which adds DataSourceState's
 * current selection as it stands when the call is made. Budgets, projects, collection, sources and
 * accounts calls use the bare route instead. Request bodies are serialized with the
 * source-generated contract context. DataSourceState also calls SendAsync directly with its own
 * HttpClient.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using TokensUsage.Contracts;

namespace TokensUsage.Web.Services;

/// <summary>
/// Typed calls to the Probe's API on the dashboard's own origin. The data calls carry the
/// sidebar's selection (dataSource, tool, provider); no call throws for an HTTP or network failure,
/// only for the caller's own cancellation.
/// </summary>
public sealed class UsageApiClient(HttpClient http, DataSourceState state)
{
    /// <summary>
    /// Every call passes the matching JsonTypeInfo from this source-generated context, so bodies
    /// are read and written from its metadata rather than by reflection.
    /// </summary>
    private static ContractsJsonContext Json => ContractsJsonContext.Default;

    /// <summary>
    /// A data route without a period carries only the selection; with no source, tool or provider
    /// selected, the URL is the route alone.
    /// </summary>
    public Task<ApiResult<SummaryResponse>> GetSummaryAsync(CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.Summary), Json.SummaryResponse, ct);

    public Task<ApiResult<TimeSeriesResponse>> GetTimeSeriesAsync(PeriodRange period, CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.TimeSeries, period), Json.TimeSeriesResponse, ct);

    /// <summary>
    /// The dimension's enum name goes in as the extra pair, ahead of the selection pairs.
    /// </summary>
    public Task<ApiResult<BreakdownResponse>> GetBreakdownAsync(BreakdownDimension dimension, PeriodRange period, CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.Breakdown, period, ("dimension", dimension.ToString())), Json.BreakdownResponse, ct);

    /// <summary>One tool's models over the period, whatever tool the sidebar has selected.</summary>
    public Task<ApiResult<BreakdownResponse>> GetBreakdownForToolAsync(DataSourceTool tool, PeriodRange period, CancellationToken ct) =>
        GetAsync(Query(ApiRoutes.Breakdown, period.ToApiQuery(), ("dimension", nameof(BreakdownDimension.Model)),
            (ApiRoutes.DataSourceParameter, Id(state.Current)), (ApiRoutes.ToolParameter, tool.ToString()),
            (ApiRoutes.ProviderParameter, state.CurrentProvider)), Json.BreakdownResponse, ct);

    /// <summary>
    /// The source and tool come from the arguments rather than the sidebar, and no provider is
    /// sent; a null id or tool leaves that parameter out.
    /// </summary>
    public Task<ApiResult<ProviderListResponse>> GetProvidersAsync(long? dataSource, string? tool, CancellationToken ct = default) =>
        GetAsync(Query(ApiRoutes.Providers, null, (ApiRoutes.DataSourceParameter, Id(dataSource)), (ApiRoutes.ToolParameter, tool)),
            Json.ProviderListResponse, ct);

    /// <summary>
    /// Offset and limit are formatted with the invariant culture; a null or empty project or search
    /// is dropped by Query.
    /// </summary>
    public Task<ApiResult<SessionListResponse>> GetSessionsAsync(
        PeriodRange period, string? project, string? search, int offset, int limit, CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.Sessions, period, ("project", project), ("search", search),
            ("offset", offset.ToString(CultureInfo.InvariantCulture)), ("limit", limit.ToString(CultureInfo.InvariantCulture))),
            Json.SessionListResponse, ct);

    public Task<ApiResult<SessionDetailResponse>> GetSessionAsync(string sessionId, CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.SessionDetailFor(sessionId)), Json.SessionDetailResponse, ct);

    public Task<ApiResult<ExpensiveRequestsResponse>> GetExpensiveRequestsAsync(ExpensiveFilter filter, PeriodRange period, CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.ExpensiveRequests, period, ("filter", filter.ToString())), Json.ExpensiveRequestsResponse, ct);

    public Task<ApiResult<LimitsResponse>> GetLimitsAsync(CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.Limits), Json.LimitsResponse, ct);

    public Task<ApiResult<PricingResponse>> GetPricingAsync(CancellationToken ct) =>
        GetAsync(Data(ApiRoutes.Pricing), Json.PricingResponse, ct);

    /// <summary>The download link of the period's usage as <c>csv</c> or <c>json</c>.</summary>
    public string ExportUrl(string format, PeriodRange period) => Data(ApiRoutes.Export, period, ("format", format));

    /// <summary>
    /// Budgets are read from the bare route, so the sidebar's selection does not filter them.
    /// </summary>
    public Task<ApiResult<BudgetListResponse>> GetBudgetsAsync(CancellationToken ct) =>
        GetAsync(ApiRoutes.Budgets, Json.BudgetListResponse, ct);

    /// <summary>The projects a budget can be set for: every project, whatever the sidebar selects.</summary>
    public Task<ApiResult<ProjectListResponse>> GetBudgetProjectsAsync(CancellationToken ct) =>
        GetAsync(ApiRoutes.Projects, Json.ProjectListResponse, ct);

    public Task<ApiResult<BudgetItem>> SaveBudgetAsync(BudgetUpsertRequest request, CancellationToken ct) =>
        SendAsync(http, HttpMethod.Post, ApiRoutes.Budgets, JsonContent.Create(request, Json.BudgetUpsertRequest), Json.BudgetItem, ct);

    /// <summary>
    /// An empty body on a 2xx leaves Value null, so Status is Ok but IsOk is false.
    /// </summary>
    public Task<ApiResult<BudgetItem>> DeleteBudgetAsync(long id, CancellationToken ct) =>
        SendAsync(http, HttpMethod.Delete, ApiRoutes.BudgetFor(id), null, Json.BudgetItem, ct);

    public Task<ApiResult<CollectionStatusResponse>> GetCollectionStatusAsync(CancellationToken ct) =>
        GetAsync(ApiRoutes.CollectionStatus, Json.CollectionStatusResponse, ct);

    /// <summary>
    /// With no type info the body is never parsed and Value stays null, so success shows only as
    /// Status == Ok; IsOk is always false here.
    /// </summary>
    public Task<ApiResult<object>> RequestCollectionScanAsync(string? path, long? dataSourceId, CancellationToken ct) =>
        SendAsync<object>(http, HttpMethod.Post, ApiRoutes.CollectionScan,
            JsonContent.Create(new CollectionScanRequest(dataSourceId, path), Json.CollectionScanRequest), null, ct);

    /// <summary>
    /// The same route serves adding (POST) and removing (DELETE); the body names the problem by
    /// source, path, code and line.
    /// </summary>
    public Task<ApiResult<object>> IgnoreCollectionErrorAsync(long sourceId, FileError error, CancellationToken ct) =>
        SendAsync<object>(http, HttpMethod.Post, ApiRoutes.CollectionIgnoredErrors, Ignored(sourceId, error), null, ct);

    public Task<ApiResult<object>> UnignoreCollectionErrorAsync(long sourceId, FileError error, CancellationToken ct) =>
        SendAsync<object>(http, HttpMethod.Delete, ApiRoutes.CollectionIgnoredErrors, Ignored(sourceId, error), null, ct);

    public Task<ApiResult<DataSourceListResponse>> GetSourcesAsync(CancellationToken ct) =>
        GetAsync(ApiRoutes.Sources, Json.DataSourceListResponse, ct);

    /// <summary>
    /// POST with no body; the answer is read as a source list.
    /// </summary>
    public Task<ApiResult<DataSourceListResponse>> DetectSourcesAsync(CancellationToken ct) =>
        SendAsync(http, HttpMethod.Post, ApiRoutes.SourcesDetect, null, Json.DataSourceListResponse, ct);

    public Task<ApiResult<DataSourceItem>> CreateSourceAsync(DataSourceCreateRequest request, CancellationToken ct) =>
        SendAsync(http, HttpMethod.Post, ApiRoutes.Sources, JsonContent.Create(request, Json.DataSourceCreateRequest), Json.DataSourceItem, ct);

    public Task<ApiResult<DataSourceItem>> UpdateSourceAsync(long id, DataSourceUpdateRequest request, CancellationToken ct) =>
        SendAsync(http, HttpMethod.Patch, ApiRoutes.SourceFor(id), JsonContent.Create(request, Json.DataSourceUpdateRequest), Json.DataSourceItem, ct);

    public Task<ApiResult<object>> DeleteSourceAsync(long id, CancellationToken ct) =>
        SendAsync<object>(http, HttpMethod.Delete, ApiRoutes.SourceFor(id), null, null, ct);

    public Task<ApiResult<AccountListResponse>> GetAccountsAsync(CancellationToken ct) =>
        GetAsync(ApiRoutes.Accounts, Json.AccountListResponse, ct);

    public Task<ApiResult<AccountItem>> UpdateAccountAsync(long id, AccountUpdateRequest request, CancellationToken ct) =>
        SendAsync(http, HttpMethod.Patch, ApiRoutes.AccountFor(id), JsonContent.Create(request, Json.AccountUpdateRequest), Json.AccountItem, ct);

    /// <summary>
    /// Copies the error's path, code and line into the request body beside the source id.
    /// </summary>
    private static JsonContent Ignored(long sourceId, FileError error) =>
        JsonContent.Create(new IgnoredErrorRequest(sourceId, error.Path, error.Code, error.Line), Json.IgnoredErrorRequest);

    /// <summary>
    /// Every read goes through SendAsync with GET and no content.
    /// </summary>
    private Task<ApiResult<T>> GetAsync<T>(string url, JsonTypeInfo<T> info, CancellationToken ct) =>
        SendAsync(http, HttpMethod.Get, url, null, info, ct);

    /// <summary>A data route with the period (when given), the extra pairs and the sidebar's selection.</summary>
    private string Data(string route, PeriodRange? period = null, params (string Name, string? Value)[] pairs) =>
        Query(route, period?.ToApiQuery(),
            [.. pairs, (ApiRoutes.DataSourceParameter, Id(state.Current)), (ApiRoutes.ToolParameter, state.CurrentTool),
                (ApiRoutes.ProviderParameter, state.CurrentProvider)]);

    /// <summary>
    /// Pairs with a null or empty value are dropped, the rest are escaped, and the already built
    /// head is put first.
    /// </summary>
    private static string Query(string route, string? head, params (string Name, string? Value)[] pairs)
    {
        // For example, route "r", head null and pairs (tool, "x y") and (provider, null) give
        // "r?tool=x%20y".
        var parts = pairs.Where(p => !string.IsNullOrEmpty(p.Value))
            .Select(p => $"{p.Name}={Uri.EscapeDataString(p.Value!)}")
            .Prepend(head)
            .Where(p => !string.IsNullOrEmpty(p));
        // An absent or empty head is filtered out above, so no leading or doubled '&' appears.
        var query = string.Join('&', parts);
        // With nothing left, no bare "?" is appended.
        return query.Length == 0 ? route : route + "?" + query;
    }

    /// <summary>
    /// A null id yields null, so Query drops the parameter and the call covers all sources.
    /// </summary>
    private static string? Id(long? id) => id?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sends one request and reads its answer: the body on a 2xx (when a type is given and there is
    /// one), the problem's detail otherwise; no answer at all is Unavailable.
    /// </summary>
    internal static async Task<ApiResult<T>> SendAsync<T>(
        HttpClient http, HttpMethod method, string url, HttpContent? content, JsonTypeInfo<T>? info, CancellationToken ct)
    {
        try
        {
            // Disposing the request also disposes its content once the answer is in.
            using var request = new HttpRequestMessage(method, url) { Content = content };
            using var response = await http.SendAsync(request, ct);
            var status = ApiResult<T>.StatusOf(response.StatusCode);
            // The body is read in both branches: it is either deserialized or searched for a
            // problem detail.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (status != ApiStatus.Ok)
                return new(status, default, Detail(body));
            // A JSON literal null also gives a null Value, which IsOk reports as not ok.
            return new(status, info is null || body.Length == 0 ? default : JsonSerializer.Deserialize(body, info));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a TaskCanceledException from
            // HttpClient's timeout has ct unsignaled and falls through to Unavailable.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // No usable answer reached the client: a network error or a timeout.
            return new(ApiStatus.Unavailable);
        }
        catch (JsonException)
        {
            // A 2xx whose body does not match the contract counts as Failed.
            return new(ApiStatus.Failed);
        }
    }

    private static string? Detail(string body)
    {
        try
        {
            // An empty or non-JSON body throws JsonException here and yields no detail.
            using var problem = JsonDocument.Parse(body);
            // Only a string "detail" property of a JSON object is taken, as a problem-details body
            // carries it; any other shape gives null.
            return problem.RootElement.ValueKind == JsonValueKind.Object
                && problem.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String ? detail.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
