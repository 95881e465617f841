using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Visible warning about budgets/limits close to or above the ceiling. Shown on every route
/// except the Budget page (which already shows the bars). Reads the budgets through
/// <see cref="UsageApiClient.GetBudgetsAsync"/>.
///
/// This is a RESIDENT component (hosted outside the route area): it reloads when the
/// <see cref="BudgetAlertState"/> signals a change, and <see cref="NavigationManager.LocationChanged"/>
/// re-evaluates whether it shows on the new route.
/// </summary>
public partial class BudgetAlert : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private BudgetAlertState State { get; set; } = null!;
    [Inject] private UsageFormat Format { get; set; } = null!;
    [Inject] private UsageApiClient Api { get; set; } = null!;

    private IReadOnlyList<BudgetItem> items = [];
    private string path = "";
    private CancellationTokenSource? cts;
    private int generation;
    private bool disposed;

    /// <summary>
    /// Base-relative path without the query string or fragment and "/"-trimmed (e.g. "",
    /// "orcamento", "dia/2026-05-20").
    /// </summary>
    private string Path => Navigation.ToBaseRelativePath(Navigation.Uri)
        .Split('?', '#')[0].Trim('/');

    /// <summary>
    /// Items to show on the current route: none on the Budget page; elsewhere every item that
    /// is not Ok, except the global daily one on the Overview.
    /// </summary>
    private IReadOnlyList<BudgetItem> Visible
    {
        get
        {
            // The Budget page already shows the bars, so no alert is listed there.
            if (string.Equals(Path, "orcamento", StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }
            // An empty path is the Overview, where the global daily item is left out.
            var overview = Path.Length == 0;
            List<BudgetItem> visible = [];
            visible.AddRange(items.Where(i =>
                i.Level != BudgetLevel.Ok &&
                !(overview && i.Scope == BudgetScope.Global &&
                  i.Period == BudgetPeriod.Daily)));
            return visible;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Stored so OnLocationChanged can tell a route change from a query or fragment change.
        path = Path;
        Navigation.LocationChanged += OnLocationChanged;
        State.Changed += OnChanged;
        await LoadAsync();
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Only the query string or fragment changed: same route, nothing to re-evaluate.
        if (string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        path = Path;
        // LocationChanged can arrive off the renderer's context, so the render and reload are
        // marshalled through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            // The callback may run after Dispose; it then neither renders nor loads.
            if (disposed)
            {
                return Task.CompletedTask;
            }
            // Renders at once so Visible is re-evaluated for the new route before the reload
            // finishes.
            StateHasChanged();
            return LoadAsync();
        });
    }

    /// <summary>
    /// State.Changed is a plain Action, so the reload is dispatched and not awaited.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(LoadAsync);

    private async Task LoadAsync()
    {
        if (disposed)
        {
            return;
        }
        // Cancels the previous request before starting another, so only the latest one can
        // complete normally.
        cts?.Cancel();
        cts?.Dispose();
        cts = new();
        // Generation: a response from an earlier load must not overwrite a newer one.
        var mine = ++generation;
        ApiResult<BudgetListResponse> result;
        try
        {
            result = await Api.GetBudgetsAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A newer load started while this one awaited; its result is the one to keep, so this one
        // is dropped.
        if (mine != generation)
        {
            return;
        }
        // Disposal may happen during the await; rendering after that must not happen.
        if (disposed)
        {
            return;
        }
        // Any non-Ok result clears the list, hiding all alerts instead of keeping stale ones.
        items = result.IsOk ? result.Value!.Items : [];
        StateHasChanged();
    }

    private string Text(BudgetItem item)
    {
        var what = item.Scope != BudgetScope.Project
            ? L["BudgetGlobalName"].Value
            : !string.IsNullOrWhiteSpace(item.ProjectName)
                ? item.ProjectName
                : (item.ProjectPath ?? "");
        var adjective = L[$"BudgetPeriodAdjective_{item.Period}"].Value;

        return L[item.Level == BudgetLevel.Exceeded
                ? "BudgetAlertExceeded"
                : "BudgetAlertWarning",
            what,
            Format.Percent(item.Ratio),
            adjective,
            Format.Usd(item.SpentUsd),
            Format.Usd(item.LimitUsd)];
    }

    public void Dispose()
    {
        // Set first so callbacks already queued see it and stop.
        disposed = true;
        Navigation.LocationChanged -= OnLocationChanged;
        State.Changed -= OnChanged;
        cts?.Cancel();
        cts?.Dispose();
    }
}
