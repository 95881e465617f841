/*
 * Hosts the sessions list and steps aside whenever a session id is routed in, letting the detail
 * view take over. All list state comes from the query string: each parameter update builds a key
 * from period, project, search and page, and fetches only when that key changes. UI actions never
 * load data directly; they rewrite the URL, and the parameter update that follows drives the next
 * load. A generation counter together with a cancellation source discards responses that arrive
 * after the list was left, re-queried or disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

/// <summary>Session list and detail host: the URL owns period, project, search, and paging.</summary>
public partial class Sessions : IDisposable
{
    private const int PageSize = 20;

    private static readonly IReadOnlyList<RequestFlag> UnpricedFlag = [RequestFlag.Unpriced];

    private ApiResult<SessionListResponse>? result;
    private CancellationTokenSource? cts;
    /// <summary>
    /// Incremented on every load and every abandonment; a load keeps its own value and compares it
    /// after the await to tell whether it is still current.
    /// </summary>
    private int generation;
    /// <summary>
    /// Key of the last parameter set that was acted on; setting it to null forces the next list
    /// visit to reload.
    /// </summary>
    private string? loadedKey;
    /// <summary>
    /// Period query seen last time, used only to detect a period change.
    /// </summary>
    private string? loadedPeriod;
    private string? periodError;
    /// <summary>
    /// Editable search box text, refreshed from the URL and sent back only through Search.
    /// </summary>
    private string? searchText;

    [Parameter]
    public string? SessionId { get; set; }

    [SupplyParameterFromQuery(Name = "period")]
    public string? PeriodQuery { get; set; }

    [SupplyParameterFromQuery(Name = "from")]
    public string? FromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "to")]
    public string? ToQuery { get; set; }

    [SupplyParameterFromQuery(Name = "project")]
    public string? ProjectQuery { get; set; }

    [SupplyParameterFromQuery(Name = "search")]
    public string? SearchQuery { get; set; }

    [SupplyParameterFromQuery(Name = "page")]
    public string? PageQuery { get; set; }

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private UsageLabels Labels { get; set; } = default!;

    [Inject]
    private UsageFormat Format { get; set; } = default!;

    [Inject]
    private UsageApiClient Api { get; set; } = default!;

    private PeriodRange Period => PeriodRange.FromQuery(PeriodQuery, FromQuery, ToQuery);

    /// <summary>
    /// Non-numeric or out-of-range values fall back to 1, so "0", "-3" or "abc" all mean page 1.
    /// </summary>
    private int PageNumber =>
        int.TryParse(PageQuery, out var page) && page is >= 1 and <= 1_000_000 ? page : 1;

    /// <summary>
    /// Page 3 gives an offset of (3 - 1) * 20 = 40.
    /// </summary>
    private int Offset => (PageNumber - 1) * PageSize;

    /// <summary>Request flags shown on a session row.</summary>
    private static IReadOnlyList<RequestFlag> RowFlags(SessionSummary s)
    {
        var flags = new List<RequestFlag>();
        if (s.Totals.UnpricedRequests > 0)
        {
            flags.Add(RequestFlag.Unpriced);
        }

        if (s.Totals.EstimatedRequests > 0)
        {
            flags.Add(RequestFlag.Estimated);
        }

        return flags;
    }

    /// <summary>How much of the session's cost came from subagents — clamped to one, and zero against a zero cost.</summary>
    private static decimal SubagentShare(SessionSummary s)
    {
        // A zero or negative total returns 0 before the division, so there is never a divide by
        // zero.
        if (s.Totals.CostUsd <= 0m)
        {
            return 0m;
        }

        // A subagent cost of 3 against a total of 2 gives 1.5, which is clamped to 1.
        return Math.Min(1m, s.SubagentCostUsd / s.Totals.CostUsd);
    }

    private string DetailHref(SessionSummary s) =>
        $"sessoes/{Uri.EscapeDataString(s.SessionId)}{new Uri(this.Navigation.Uri).Query}";

    protected override async Task OnParametersSetAsync()
    {
        if (SessionId is not null)
        {
            // Leaving the list for a detail: cancel the in-flight GET so a late response can't
            // re-enter the list, and force a reload on return.
            this.generation++;
            this.cts?.Cancel();
            this.loadedKey = null;
            this.loadedPeriod = null;
            return;
        }

        var periodKey = this.Period.ToApiQuery();
        // On the first load loadedPeriod is still null, so it does not count as a change.
        var periodChanged = this.loadedPeriod is not null && periodKey != this.loadedPeriod;
        this.loadedPeriod = periodKey;
        if (periodChanged && this.PageNumber > 1)
        {
            // A period change drops the page stamp; the navigation re-runs this method for the load.
            this.GoTo(1);
            return;
        }

        this.searchText = this.SearchQuery;
        // An identical key means an unrelated re-render, and the fetch is skipped.
        var key = $"{this.Period.ToApiQuery()}|{this.ProjectQuery}|{this.SearchQuery}|{this.PageNumber}";
        if (key == this.loadedKey)
        {
            return;
        }

        this.loadedKey = key;
        var period = this.Period;
        // Only custom ranges are validated; an error abandons any pending load and clears the
        // shown result.
        this.periodError = period.IsCustom
            ? PeriodRange.Validate(period.From, period.To, out _, out _)
            : null;
        if (this.periodError is not null)
        {
            this.generation++;
            this.cts?.Cancel();
            this.result = null;
            return;
        }

        await this.LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The previous source is cancelled and disposed before being replaced, so only one request
        // stays live.
        this.cts?.Cancel();
        this.cts?.Dispose();
        this.cts = new CancellationTokenSource();

        var mine = ++this.generation;
        // Clearing the result and re-rendering shows the loading state before the await.
        this.result = null;
        this.StateHasChanged();

        var loaded = await this.Api.GetSessionsAsync(
            this.Period, this.ProjectQuery, this.SearchQuery, this.Offset, PageSize, this.cts.Token);
        if (mine != this.generation)
        {
            return;
        }

        // A page that no longer has rows returns to page 1 instead of sitting on an empty page.
        if (loaded.IsOk && loaded.Value.Items.Count == 0 && loaded.Value.Total > 0 && this.PageNumber > 1)
        {
            this.GoTo(1);
            return;
        }

        this.result = loaded;
    }

    private void Search()
    {
        // A blank search becomes null, which removes the parameter; page null resets to the first
        // page.
        var query = string.IsNullOrWhiteSpace(this.searchText) ? null : this.searchText.Trim();
        this.Navigate(new Dictionary<string, object?> { ["search"] = query, ["page"] = null });
    }

    private void FilterProject(string path) =>
        this.Navigate(new Dictionary<string, object?> { ["project"] = path, ["page"] = null });

    private void ClearProject() =>
        this.Navigate(new Dictionary<string, object?> { ["project"] = null, ["page"] = null });

    private void GoTo(int page) =>
        this.Navigate(new Dictionary<string, object?> { ["page"] = page <= 1 ? null : page.ToString() });

    private void Navigate(Dictionary<string, object?> parameters) =>
        this.Navigation.NavigateTo(
            this.Navigation.GetUriWithQueryParameters(parameters), forceLoad: false);

    /// <summary>
    /// Drops period, custom dates and page but keeps project and search.
    /// </summary>
    private void BackToDefault() =>
        this.Navigation.NavigateTo(
            this.Navigation.GetUriWithQueryParameters(new Dictionary<string, object?>
            {
                ["period"] = null,
                ["from"] = null,
                ["to"] = null,
                ["page"] = null,
            }),
            forceLoad: false);

    public void Dispose()
    {
        this.cts?.Cancel();
        this.cts?.Dispose();
    }
}
