/*
 * Renders a page that breaks usage totals down by one dimension over a period, with the dimension
 * and period both read from the URL query string. Each time parameters are set, the page builds a
 * key from the dimension and the period and acts only when that key changes. A custom range that
 * fails validation shows an error card; any other period starts a load through the API client.
 * Loads share a cancellation source and a generation counter, so only the newest response lands in
 * result. The buttons change the URL rather than fields, so the next parameter set picks up the
 * new choice.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

[Route("/detalhamento")]
public class Breakdown : ComponentBase, IDisposable
{
    // The dimension set is fixed in the shared contract; keep the menu order
    // explicit rather than relying on enum declaration order.
    private static readonly BreakdownDimension[] Dimensions =
    [
        BreakdownDimension.Project, BreakdownDimension.Model,
        BreakdownDimension.Tool, BreakdownDimension.Day, BreakdownDimension.ToolProject
    ];

    // Expanded parents, keyed by row key. Cleared whenever a new load starts.
    private readonly HashSet<string> expanded = [];

    /// <summary>
    /// Null while a load is pending or when the period is invalid. Only the load whose captured
    /// generation still matches may set it.
    /// </summary>
    private ApiResult<BreakdownResponse>? result;
    /// <summary>
    /// Source for the current request. Each load replaces it, and it is cancelled on a period error
    /// and on dispose.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Bumped by every load and every period error. Example: load A captures 1 and load B captures
    /// 2; when A finishes last, 1 != 2, so A's response is dropped.
    /// </summary>
    private int generation;

    // Last load key, so a re-run of OnParametersSetAsync with an unchanged key
    // doesn't refetch — SetParametersAsync refreshes supplied parameters before
    // running this override too.
    private string? loadedKey;

    // Non-null when the custom range in the URL can't be loaded — the selector
    // can't produce one, but a bookmarked or hand-edited URL still does.
    private string? periodError;

    /// <summary>
    /// The three period values are read only through PeriodRange.FromQuery, so this page never
    /// interprets them itself.
    /// </summary>
    [SupplyParameterFromQuery(Name = "period")]
    public string? PeriodQuery { get; set; }

    [SupplyParameterFromQuery(Name = "from")]
    public string? FromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "to")]
    public string? ToQuery { get; set; }

    /// <summary>
    /// Parsed case-insensitively by Dimension.
    /// </summary>
    [SupplyParameterFromQuery(Name = "dim")]
    public string? DimQuery { get; set; }

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private UsageLabels Labels { get; set; } = null!;
    [Inject] private UsageFormat Format { get; set; } = null!;
    [Inject] private UsageApiClient Api { get; set; } = null!;

    /// <summary>
    /// Recomputed from the query on every access. It is not cached.
    /// </summary>
    private PeriodRange Period => PeriodRange.FromQuery(PeriodQuery, FromQuery, ToQuery);

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so IsDefined rejects values such as "99" that
    /// parse but name no member. Null, unparseable or undefined input falls back to the enum's zero
    /// value.
    /// </summary>
    private BreakdownDimension Dimension =>
        Enum.TryParse<BreakdownDimension>(DimQuery, ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed) ? parsed : default;

    // DOM ids must not collide across rows that share a key suffix (two parents
    // both reaching the same child key), and identical labels must not collide
    // either — an index is unambiguous.
    private static string ChildrenId(int index) => "grp-children-" + index;

    protected override async Task OnParametersSetAsync()
    {
        // URLs that map to the same dimension and the same API query share a key, so they don't
        // trigger a refetch.
        var key = $"{Dimension}|{Period.ToApiQuery()}";
        if (key == loadedKey)
            return;

        // Stored before validation, so an invalid range is checked once per key and not again on
        // every parameter set.
        loadedKey = key;

        var period = Period;
        // Only custom ranges are validated. Validate yields null when the range is valid, and the
        // parsed bounds it returns are discarded.
        periodError = period.IsCustom
            ? PeriodRange.Validate(period.From, period.To, out _, out _)
            : null;

        if (periodError is not null)
        {
            // Invalidate any load already in flight so a slow earlier response
            // can't repaint over this error; cancel it too rather than just
            // discard.
            generation++;
            cts?.Cancel();
            result = null;
            return;
        }

        // Awaited, so the lifecycle method finishes only after the load has stored or dropped its
        // response.
        await LoadAsync();
    }

    // Refresh reuses this — generation guard (see Home.razor) so a slow
    // response from a since-changed period, dimension, or refresh can't land
    // after a newer one.
    private async Task LoadAsync()
    {
        // Cancels and disposes the previous source before replacing it. If an earlier call's
        // continuation still runs, the generation check drops its response.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();

        // Captured before the await, so the later comparison shows whether any load or error
        // started in the meantime.
        var mine = ++generation;
        result = null;
        // Row keys belong to the previous response, so expansion state is reset along with result.
        expanded.Clear();
        // Renders the cleared state before the request is awaited, which also covers the Retry
        // path that calls this method directly.
        StateHasChanged();
        var response = await Api.GetBreakdownAsync(Dimension, Period, cts.Token);

        // A stale response is simply not stored. No render is requested here.
        if (mine == generation)
            result = response;
    }

    /// <summary>
    /// Remove returns false when the key is absent, so one call closes an open row or, if nothing
    /// was removed, opens it.
    /// </summary>
    private void Toggle(string key)
    {
        if (!expanded.Remove(key))
            expanded.Add(key);
    }

    // Clears the custom range Breakdown can't render; the URL's dimension stays.
    private void BackToDefault() => Navigation.NavigateTo(
        Navigation.GetUriWithQueryParameters(new Dictionary<string, object?>
        {
            ["period"] = null, ["from"] = null, ["to"] = null
        }),
        false, false);

    /// <summary>
    /// replace: false pushes a history entry, so the browser's back button returns to the previous
    /// dimension.
    /// </summary>
    private void PickDimension(BreakdownDimension dimension) =>
        // Switching dimension keeps the period query the user already chose.
        Navigation.NavigateTo(
            Navigation.GetUriWithQueryParameters(new Dictionary<string, object?>
            {
                ["dim"] = dimension.ToString()
            }),
            forceLoad: false, replace: false);

    /// <summary>
    /// Cancels any pending request when the page is removed.
    /// </summary>
    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>
    /// Sequence numbers are literals tied to the source position, so the diff can match frames
    /// across renders. Loop bodies reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["BreakdownTitle"].Value);
            title.AddContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "eyebrow");
        builder.AddContent(7, L["BreakdownEyebrow"].Value);
        builder.CloseElement();

        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["BreakdownTitle"].Value);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "toolbar");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "seg");
        builder.AddAttribute(14, "role", "group");
        builder.AddAttribute(15, "aria-label", L["GroupBy"].Value);
        // One button per entry in Dimensions, in that order. aria-pressed marks the button that
        // matches the parsed Dimension.
        foreach (var dimension in Dimensions)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "aria-pressed", dimension == Dimension ? "true" : "false");
            // The foreach variable is fresh on each iteration, so each lambda captures its own
            // dimension.
            builder.AddAttribute(19, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDimension(dimension)));
            builder.AddContent(20, Labels.Dimension(dimension));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<PeriodSelector>(21);
        builder.AddComponentParameter(22, "Value", Period);
        builder.CloseComponent();

        // The export links are built from Period alone and are shown only when the period passed
        // validation.
        if (periodError is null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "export-actions");
            builder.AddAttribute(25, "role", "group");
            builder.AddAttribute(26, "aria-label", L["ExportGroup"].Value);

            builder.OpenElement(27, "a");
            builder.AddAttribute(28, "class", "btn btn-secondary");
            builder.AddAttribute(29, "href", Api.ExportUrl("csv", Period));
            // An attribute added without a value renders as a bare boolean attribute.
            builder.AddAttribute(30, "download");
            builder.AddContent(31, L["ExportCsv"].Value);
            builder.CloseElement();

            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "class", "btn btn-secondary");
            builder.AddAttribute(34, "href", Api.ExportUrl("json", Period));
            builder.AddAttribute(35, "download");
            builder.AddContent(36, L["ExportJson"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        // The error card and the ApiStateView are exclusive, so no stale result shows beside an
        // error.
        if (periodError is not null)
        {
            builder.OpenElement(37, "section");
            builder.AddAttribute(38, "class", "state-card is-error");
            builder.AddAttribute(39, "aria-labelledby", "h-period-error");

            builder.OpenElement(40, "h2");
            builder.AddAttribute(41, "id", "h-period-error");
            builder.AddContent(42, L["PeriodErrorTitle"].Value);
            builder.CloseElement();

            builder.OpenElement(43, "p");
            builder.AddAttribute(44, "role", "alert");
            // periodError is a resource key, and PeriodRange.MaxDays is passed as the format argument
            // for that message.
            builder.AddContent(45, L[periodError, PeriodRange.MaxDays].Value);
            builder.CloseElement();

            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "btn");
            // BackToDefault changes the query, so the next parameter set builds a new key and
            // loads again.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToDefault));
            builder.AddContent(50, L["PeriodBackToDefault"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            // Receives result, which is null while a request is pending.
            builder.OpenComponent<ApiStateView<BreakdownResponse>>(51);
            builder.AddComponentParameter(52, "Result", result);
            builder.AddComponentParameter(53, "IsEmpty", (Func<BreakdownResponse, bool>)(r => r.Rows.Count == 0));
            builder.AddComponentParameter(54, "EmptyTitle", L["NothingInPeriodTitle"].Value);
            builder.AddComponentParameter(55, "EmptyText", L["NothingInPeriod"].Value);
            // Retry calls LoadAsync directly, which skips the key check in OnParametersSetAsync,
            // so the same key is fetched again.
            builder.AddComponentParameter(56, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(57, "ChildContent",
                (RenderFragment<BreakdownResponse>)(resultData => content => RenderBreakdown(content, resultData)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs inside a RenderFragment, so its sequence numbers start again at 0.
    /// </summary>
    private void RenderBreakdown(RenderTreeBuilder builder, BreakdownResponse resultData)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "aria-labelledby", "h-breakdown");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", "h-breakdown");
        builder.AddContent(5, Labels.DimensionTitle(resultData.Dimension));
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "breakdown-total");
        // The localized total takes three format arguments: the formatted cost, the formatted
        // token count and a pluralized request count.
        builder.AddContent(8, L["BreakdownTotal",
            Format.Usd(resultData.Totals.CostUsd),
            Format.Tokens(resultData.Totals.TotalTokens),
            Format.Plural("RequestCount", resultData.Totals.Requests)].Value);
        builder.AddContent(9, " ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "muted");
        builder.AddContent(12, "· ");
        builder.AddContent(13, Format.Date(resultData.From));
        builder.AddContent(14, " – ");
        builder.AddContent(15, Format.Date(resultData.To));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, Labels.DimensionNote(resultData.Dimension));
        builder.CloseElement();

        builder.OpenComponent<CostNotes>(19);
        builder.AddComponentParameter(20, "Unpriced", resultData.Totals.UnpricedRequests);
        builder.AddComponentParameter(21, "Estimated", resultData.Totals.EstimatedRequests);
        builder.CloseComponent();

        builder.OpenComponent<NotionalNote>(22);
        builder.CloseComponent();

        // The table is drawn inside the scroll region, which is labelled with the same dimension
        // title as the heading.
        builder.OpenComponent<ScrollRegion>(23);
        builder.AddComponentParameter(24, "Label", Labels.DimensionTitle(resultData.Dimension));
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(table => RenderTable(table, resultData)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<PricingNote>(26);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each parent row gets its own tbody. A parent with children gets a second tbody after it that
    /// holds the child rows.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder, BreakdownResponse resultData)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "breakdown-table stack");
        builder.AddAttribute(2, "role", "table");

        builder.OpenElement(3, "caption");
        builder.AddAttribute(4, "class", "sr-only");
        builder.AddContent(5, Labels.DimensionTitle(resultData.Dimension));
        builder.CloseElement();

        builder.OpenElement(6, "thead");
        builder.AddAttribute(7, "role", "rowgroup");
        builder.OpenElement(8, "tr");
        builder.AddAttribute(9, "role", "row");

        builder.OpenElement(10, "th");
        builder.AddAttribute(11, "scope", "col");
        builder.AddAttribute(12, "role", "columnheader");
        builder.AddContent(13, Labels.DimensionColumn(resultData.Dimension));
        builder.CloseElement();

        // The header order matches the cell order in RenderCells: cost, share, tokens, requests.
        foreach (var column in new[] { "ColumnCost", "ColumnShare", "ColumnTokens", "ColumnRequests" })
        {
            builder.OpenElement(14, "th");
            builder.AddAttribute(15, "scope", "col");
            builder.AddAttribute(16, "class", "num");
            builder.AddAttribute(17, "role", "columnheader");
            builder.AddContent(18, L[column].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        for (var index = 0; index < resultData.Rows.Count; index++)
        {
            var row = resultData.Rows[index];
            // Null children are treated as an empty list, so such a row renders without an
            // expander.
            var children = row.Children ?? [];
            // Expansion is looked up by row key, not by index.
            var isOpen = expanded.Contains(row.Key);
            var label = Labels.Row(resultData.Dimension, row);

            builder.OpenElement(19, "tbody");
            builder.AddAttribute(20, "role", "rowgroup");
            builder.OpenElement(21, "tr");
            builder.AddAttribute(22, "role", "row");

            builder.OpenElement(23, "th");
            builder.AddAttribute(24, "scope", "row");
            builder.AddAttribute(25, "role", "rowheader");
            if (children.Count > 0)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "expander");
                builder.AddAttribute(29, "aria-expanded", isOpen ? "true" : "false");
                // Points to the id set on the child tbody below. Example: index 2 gives
                // "grp-children-2" on both elements.
                builder.AddAttribute(30, "aria-controls", ChildrenId(index));
                // The label text is passed as the format argument to the expand or collapse
                // message.
                builder.AddAttribute(31, "aria-label", L[isOpen ? "CollapseRow" : "ExpandRow", label].Value);
                builder.AddAttribute(32, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(row.Key)));

                builder.OpenElement(33, "svg");
                builder.AddAttribute(34, "width", "14");
                builder.AddAttribute(35, "height", "14");
                builder.AddAttribute(36, "viewBox", "0 0 24 24");
                builder.AddAttribute(37, "fill", "none");
                builder.AddAttribute(38, "stroke", "currentColor");
                builder.AddAttribute(39, "stroke-width", "2.2");
                builder.AddAttribute(40, "stroke-linecap", "round");
                builder.AddAttribute(41, "stroke-linejoin", "round");
                builder.AddAttribute(42, "aria-hidden", "true");
                builder.AddAttribute(43, "class", isOpen ? "chev is-open" : "chev");
                // Inserted as raw markup. The string is a constant chevron path.
                builder.AddMarkupContent(44, "<path d=\"M9 6l6 6-6 6\"></path>");
                builder.CloseElement();

                builder.OpenElement(45, "span");
                builder.AddContent(46, label);
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "no-expander");
                builder.AddContent(49, label);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Cells start at sequence 50, and RenderCells opens a region there, so its own numbers
            // don't clash with this method's.
            RenderCells(builder, 50, row);

            builder.CloseElement();
            builder.CloseElement();

            // The child tbody is always emitted when children exist, so the aria-controls target
            // exists even while the group is collapsed.
            if (children.Count > 0)
            {
                builder.OpenElement(51, "tbody");
                builder.AddAttribute(52, "id", ChildrenId(index));
                builder.AddAttribute(53, "role", "rowgroup");
                // A boolean attribute value of true renders the attribute, and false omits it.
                builder.AddAttribute(54, "hidden", !isOpen);
                // Child rows are built only when the group is open. A collapsed group keeps an
                // empty, hidden tbody.
                if (isOpen)
                {
                    foreach (var child in children)
                    {
                        builder.OpenElement(55, "tr");
                        builder.AddAttribute(56, "class", "child-row");
                        builder.AddAttribute(57, "role", "row");

                        builder.OpenElement(58, "th");
                        builder.AddAttribute(59, "scope", "row");
                        builder.AddAttribute(60, "role", "rowheader");
                        builder.OpenElement(61, "span");
                        builder.AddAttribute(62, "class", "child-label");
                        builder.AddContent(63, Labels.Child(resultData.Dimension, child));
                        builder.CloseElement();
                        builder.CloseElement();

                        // Uses a different starting sequence from the parent row's cells, so the
                        // two call sites stay distinct.
                        RenderCells(builder, 64, child);

                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    // The four numeric cells shared by parent and child rows.
    private void RenderCells(RenderTreeBuilder builder, int sequence, BreakdownRow row)
    {
        // The region gives the cells their own sequence space, so sequences 0 to 20 are reused by
        // both parent and child rows.
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "num");
        builder.AddAttribute(2, "role", "cell");
        builder.AddAttribute(3, "data-label", L["ColumnCost"].Value);
        builder.AddContent(4, Format.Usd(row.Totals.CostUsd));
        builder.CloseElement();

        builder.OpenElement(5, "td");
        builder.AddAttribute(6, "class", "num");
        builder.AddAttribute(7, "role", "cell");
        builder.AddAttribute(8, "data-label", L["ColumnShare"].Value);
        builder.AddContent(9, Format.Percent(row.Share));
        builder.CloseElement();

        builder.OpenElement(10, "td");
        builder.AddAttribute(11, "class", "num");
        builder.AddAttribute(12, "role", "cell");
        builder.AddAttribute(13, "data-label", L["ColumnTokens"].Value);
        builder.AddAttribute(14, "title", Format.TokensFull(row.Totals.TotalTokens));
        builder.AddContent(15, Format.Tokens(row.Totals.TotalTokens));
        builder.CloseElement();

        builder.OpenElement(16, "td");
        builder.AddAttribute(17, "class", "num");
        builder.AddAttribute(18, "role", "cell");
        builder.AddAttribute(19, "data-label", L["ColumnRequests"].Value);
        builder.AddContent(20, Format.Int(row.Totals.Requests));
        builder.CloseElement();

        builder.CloseRegion();
    }
}
