using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>Code-behind of <see cref="SessionDetail"/>.</summary>
public partial class SessionDetail : ComponentBase, IDisposable
{
    /// <summary>Requests revealed per reveal. They arrive complete in one body — the client only lengthens the
    /// visible slice — so the pager cuts the rendering cost, not the transfer.</summary>
    private const int RequestsStep = 200;

    private ApiResult<SessionDetailResponse>? result;
    private readonly HashSet<string> expanded = [];
    private readonly Dictionary<string, int> groupVisible = [];
    private int visible = RequestsStep;
    private IReadOnlyList<RequestItem> mainRequests = [];
    private IReadOnlyList<SubagentGroup> groups = [];
    private CancellationTokenSource? cts;
    private int generation;
    private string? loadedId;

    /// <summary>Identifier of the session being displayed.</summary>
    [Parameter, EditorRequired]
    public string SessionId { get; set; } = "";

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private UsageLabels Labels { get; set; } = null!;

    [Inject]
    private UsageFormat Format { get; set; } = null!;

    [Inject]
    private UsageApiClient Api { get; set; } = null!;

    // The route URL carries the list's state, so returning restores it.
    private string BackHref => "sessoes" + new Uri(Navigation.Uri).Query;

    /// <summary>
    /// Sums every token kind, including cache reads and all cache-write tiers, so the row total
    /// matches the tooltip's three parts.
    /// </summary>
    private static long TotalTokens(RequestItem r) =>
        r.InputTokens + r.OutputTokens + r.CacheReadTokens + r.CacheWrite5mTokens + r.CacheWrite1hTokens +
        r.CacheWriteUnspecifiedTokens;

    // The hover tooltip splits the visible total into input, output and cache.
    private string TokenTitle(RequestItem r) =>
        L["SessionTokenBreakdown", Format.TokensFull(r.InputTokens), Format.TokensFull(r.OutputTokens),
            Format.TokensFull(r.CacheReadTokens + r.CacheWrite5mTokens + r.CacheWrite1hTokens +
                              r.CacheWriteUnspecifiedTokens)].Value;

    private string GroupName(SubagentGroup g)
    {
        // An unnamed or blank attribution falls back to the generic chip label; an empty agent id
        // marks the whole group unidentified.
        var type = string.IsNullOrWhiteSpace(g.Attribution) ? L["SessionSubagentChip"].Value : g.Attribution;
        return string.IsNullOrEmpty(g.AgentId) ? L["SessionSubagentUnidentified", type].Value : type + " · " + g.AgentId;
    }

    private static string GroupId(int index) => $"subagent-group-{index}";
    private void Toggle(string key) { if (!expanded.Remove(key)) expanded.Add(key); }

    /// <summary>Two separate populations, never merged: the main model's own requests and each sub-agent's
    /// grouped apart.</summary>
    private static IReadOnlyList<SubagentGroup> BuildGroups(IEnumerable<RequestItem> requests) =>
        requests.Where(r => r.IsSidechain)
            .GroupBy(r => r.AgentId ?? "", StringComparer.Ordinal)
            .Select(g => new SubagentGroup(
                g.Key,
                string.IsNullOrEmpty(g.Key) ? null : g.Key,
                g.Select(r => r.AttributionAgent).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
                g.OrderBy(r => r.Timestamp).ToList()))
            .OrderByDescending(g => g.Requests.Sum(r => r.CostUsd ?? 0))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();

    protected override async Task OnParametersSetAsync()
    {
        // Reload only when the session identity changes, not on every parameter set.
        if (SessionId == loadedId)
            return;
        // Recorded before awaiting, so a second parameter set with the same id during the fetch
        // does not start another load.
        loadedId = SessionId;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Cancelling the previous request before replacing the source keeps at most one fetch
        // live; disposing after cancel frees its registrations.
        cts?.Cancel();
        cts?.Dispose();
        cts = new();
        // Each load takes a new generation number; a response that arrives after a newer load has
        // started fails this check and is dropped, so a slow earlier session never overwrites the
        // current one.
        var mine = ++generation;
        result = null;
        visible = RequestsStep;
        mainRequests = [];
        groups = [];
        // Expansion and per-group paging are keyed by group key, so they are cleared or a new
        // session would reopen groups sharing a key.
        expanded.Clear();
        groupVisible.Clear();
        // The old body has been dropped and the new one is in flight — show that, not the previous session.
        StateHasChanged();
        var r = await Api.GetSessionAsync(SessionId, cts.Token);
        if (mine != generation)
            return;
        if (r.IsOk)
        {
            // The lambda parameter shadows the outer result; inside it each element is a request,
            // not the response.
            mainRequests = r.Value.Requests.Where(r => !r.IsSidechain).ToList();
            groups = BuildGroups(r.Value.Requests);
        }
        // Result is assigned last, so the page only leaves its loading state once the lists it
        // reads are filled.
        result = r;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>The requests of one sub-agent; <see cref="Key"/> is empty when the agent is unidentified.</summary>
    private sealed record SubagentGroup(
        string Key,
        string? AgentId,
        string? Attribution,
        IReadOnlyList<RequestItem> Requests);
}
