/*
 * Shows a ranked list of expensive requests for a period and a filter, both read from the query
 * string, plus three cost summary cards and a cost breakdown for each row that can be expanded.
 * Filter buttons, the period selector and the reset button all change the URL; Blazor then sets
 * the query parameters again, and OnParametersSetAsync starts a new fetch only when the filter or
 * period key has changed. A generation counter and a CancellationTokenSource make sure only the
 * newest fetch can set the result. The set of expanded rows is cleared on every load, and Dispose
 * cancels any fetch still running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

/// <summary>
/// The query parameters below hold all of the page's filter and period state, so a change of filter
/// or period always happens by navigating, never by writing a field.
/// </summary>
[Route("/requisicoes")]
public class ExpensiveRequests : ComponentBase, IDisposable
{
    /// <summary>
    /// Ranks of the rows whose calculation panel is open; Toggle adds and removes them, and
    /// LoadAsync clears the set so ranks from the previous result do not open rows in the new one.
    /// </summary>
    private readonly HashSet<int> expanded = new();

    /// <summary>
    /// Order of the filter buttons in the toolbar.
    /// </summary>
    private static readonly ExpensiveFilter[] Filters =
    [
        ExpensiveFilter.All,
        ExpensiveFilter.CacheWrite1h,
        ExpensiveFilter.FastMode,
        ExpensiveFilter.HaikuOver100k,
    ];

    /// <summary>
    /// Null while a load is running and after a period error; set only by a fetch that is still the
    /// newest when it completes.
    /// </summary>
    private ApiResult<ExpensiveRequestsResponse>? result;
    /// <summary>
    /// Token source of the fetch in flight; replaced on each load and cancelled on period error and
    /// on Dispose.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Incremented by every load and every period error. A fetch keeps its number and stores its
    /// result only if the number is unchanged: load A takes 1, load B takes 2, so A finishing after
    /// B sees 1 != 2 and is dropped.
    /// </summary>
    private int generation;
    /// <summary>
    /// Filter-and-period key of the parameters last handled, so a parameter update with the same
    /// values causes no refetch.
    /// </summary>
    private string? loadedKey;
    /// <summary>
    /// Localization key returned by PeriodRange.Validate; the render uses it as a resource name,
    /// with MaxDays as its format argument.
    /// </summary>
    private string? periodError;

    [SupplyParameterFromQuery(Name = "period")]
    public string? PeriodQuery { get; set; }

    [SupplyParameterFromQuery(Name = "from")]
    public string? FromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "to")]
    public string? ToQuery { get; set; }

    [SupplyParameterFromQuery(Name = "filter")]
    public string? FilterQuery { get; set; }

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private UsageLabels Labels { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;
    [Inject] private UsageApiClient Api { get; set; } = default!;

    /// <summary>
    /// Built again from the three query values on every access; nothing is cached.
    /// </summary>
    private PeriodRange Period => PeriodRange.FromQuery(PeriodQuery, FromQuery, ToQuery);

    /// <summary>
    /// TryParse also accepts numeric strings such as "42" that match no member. IsDefined rejects
    /// those, so any unknown value falls back to All.
    /// </summary>
    private ExpensiveFilter Filter =>
        Enum.TryParse<ExpensiveFilter>(FilterQuery, true, out var parsed)
        && Enum.IsDefined(parsed)
            ? parsed
            : ExpensiveFilter.All;

    /// <summary>
    /// Shared by the toggle button's aria-controls and the calculation rowgroup's id so the two
    /// always match; rank 3 gives "calc-3".
    /// </summary>
    private static string CalcId(int rank) => $"calc-{rank}";

    /// <summary>
    /// An empty, whitespace-only or "main" agent is shown with the localized main-agent label; any
    /// other name is shown as it is.
    /// </summary>
    private string AgentName(string agent) =>
        string.IsNullOrWhiteSpace(agent) || agent == "main"
            ? L["MainAgent"].Value
            : agent;

    /// <summary>
    /// Looks up "CostComponent_" plus the component name and falls back to the raw name when no
    /// resource exists, so a new component type from the API still shows up, just untranslated.
    /// </summary>
    private string ComponentName(string component)
    {
        var key = $"CostComponent_{component}";
        var localized = L[key];
        return localized.ResourceNotFound ? component : localized.Value;
    }

    /// <summary>
    /// True only when the detail has no components and its reasons include "tool-reported-cost";
    /// RenderCalculation then leaves out the component table and shows only the total and notes.
    /// </summary>
    private static bool ToolReported(CostDetail detail) =>
        detail.Components.Count == 0 && detail.Reasons.Contains("tool-reported-cost");

    /// <summary>
    /// Same lookup-or-fallback as ComponentName, using the "CostReason_" prefix.
    /// </summary>
    private string ReasonText(string reason)
    {
        var key = $"CostReason_{reason}";
        var localized = L[key];
        return localized.ResourceNotFound ? reason : localized.Value;
    }

    /// <summary>
    /// Joins the request count, the card's note and, only when a baseline exists, the baseline text
    /// with " · ". With no baseline the result has two parts; with a baseline it has three.
    /// </summary>
    private string CardSub(FlagSummary summary, string noteKey)
    {
        var parts = new List<string> { Format.Plural("RequestCount", summary.Requests), L[noteKey].Value };
        if (summary.BaselineUsd is { } baseline)
        {
            parts.Add(L["ExpensiveBaseline", Format.Usd(baseline)]);
        }

        return string.Join(" · ", parts);
    }

    protected override async Task OnParametersSetAsync()
    {
        // The key combines the enum name of the filter with the period's API query, so any change
        // to either one causes a reload.
        var key = $"{Filter}|{Period.ToApiQuery()}";
        if (key == loadedKey)
        {
            return;
        }

        // Set before validating and before awaiting, so a repeat update with the same values
        // during a load, or with an invalid period, returns at once.
        loadedKey = key;

        var period = Period;
        // Only custom ranges are validated; the parsed dates it returns are discarded because
        // Period is built again when it is needed.
        periodError = period.IsCustom
            ? PeriodRange.Validate(period.From, period.To, out _, out _)
            : null;

        if (periodError is not null)
        {
            // Bumping the generation stops a fetch that is still running from filling result after
            // the error is shown. The source is cancelled but not disposed here; the next
            // LoadAsync or Dispose disposes it.
            generation++;
            cts?.Cancel();
            result = null;
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Also passed as the retry callback, which calls it directly and so skips the loadedKey check.
    /// </summary>
    private async Task LoadAsync()
    {
        // The previous fetch is cancelled before its source is disposed, then a new source is made
        // for this fetch.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();

        var mine = ++generation;
        result = null;
        // Expanded ranks belong to the old result and must not carry over to the new list.
        expanded.Clear();
        // Renders the cleared loading state at once instead of after the await.
        StateHasChanged();
        // Filter and Period are read again here from the current query values, not copied from
        // OnParametersSetAsync.
        var fetched = await Api.GetExpensiveRequestsAsync(Filter, Period, cts.Token);
        // Any load or period error that began during the await has changed generation, and this
        // response is then ignored.
        if (mine == generation)
        {
            result = fetched;
        }
    }

    /// <summary>
    /// Remove returns false when the rank is absent, so one click opens a closed row and the next
    /// click closes it.
    /// </summary>
    private void Toggle(int rank)
    {
        if (!expanded.Remove(rank))
        {
            expanded.Add(rank);
        }
    }

    /// <summary>
    /// Clears period, from and to while keeping filter; the new URL brings the page back through
    /// OnParametersSetAsync with the default period.
    /// </summary>
    private void BackToDefault()
    {
        Navigation.NavigateTo(Navigation.GetUriWithQueryParameters(new Dictionary<string, object?>
        {
            ["period"] = null,
            ["from"] = null,
            ["to"] = null,
        }));
    }

    /// <summary>
    /// All is written as no filter parameter, so its URL matches the default; other filters are
    /// written by enum name, which the Filter property parses back.
    /// </summary>
    private void PickFilter(ExpensiveFilter filter)
    {
        Navigation.NavigateTo(Navigation.GetUriWithQueryParameters(new Dictionary<string, object?>
        {
            ["filter"] = filter == ExpensiveFilter.All ? null : filter.ToString(),
        }));
    }

    /// <summary>
    /// Cancels a fetch still in flight so it does not run on after the page is gone.
    /// </summary>
    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>
    /// Render tree built by hand. Each sequence number is a constant tied to one place in the code,
    /// and inside loops the same number repeats, so the diff can match elements between renders;
    /// numbers must stay unique per call site when the markup is edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["ExpensiveRequestsTitle"].Value);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["ExpensiveRequestsTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "muted");
        builder.AddContent(11, L["ExpensiveIntro"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n\r\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "toolbar");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "seg");
        builder.AddAttribute(17, "role", "group");
        builder.AddAttribute(18, "aria-label", L["ExpensiveFilterLabel"].Value);
        // One button per filter; aria-pressed marks the one that matches the current Filter.
        foreach (var filter in Filters)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "aria-pressed", filter == Filter ? "true" : "false");
            // foreach gives each iteration its own filter variable, so each lambda navigates to
            // its own button's filter.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickFilter(filter)));
            builder.AddContent(23, L[$"ExpensiveFilter_{filter}"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n    ");
        builder.OpenComponent<PeriodSelector>(25);
        builder.AddComponentParameter(26, "Value", Period);
        builder.CloseComponent();
        builder.CloseElement();

        // A period error replaces the whole result area, so no list or cards are rendered and no
        // ApiStateView is created.
        if (periodError is not null)
        {
            builder.OpenElement(27, "section");
            builder.AddAttribute(28, "class", "state-card is-error");
            builder.AddAttribute(29, "aria-labelledby", "h-period-error");
            builder.OpenElement(30, "h2");
            builder.AddAttribute(31, "id", "h-period-error");
            builder.AddContent(32, L["PeriodErrorTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n        ");
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "role", "alert");
            // The error key is formatted with MaxDays so messages can name the limit on the range.
            builder.AddContent(36, L[periodError, PeriodRange.MaxDays].Value);
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n        ");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "btn");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToDefault));
            builder.AddContent(42, L["PeriodBackToDefault"].Value);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<ApiStateView<ExpensiveRequestsResponse>>(43);
        builder.AddComponentParameter(44, "Result", result);
        // Empty only when there are no listed items and all three summary counts are zero; with no
        // items but FastMode.Requests at 2, the cards are still rendered and the list shows its
        // own empty text.
        builder.AddComponentParameter(45, "IsEmpty", (Func<ExpensiveRequestsResponse, bool>)(r =>
            r.Items.Count == 0
            && r.CacheWrite1h.Requests + r.FastMode.Requests + r.HaikuOver100k.Requests == 0));
        builder.AddComponentParameter(46, "EmptyTitle", L["ExpensiveEmptyTitle"].Value);
        builder.AddComponentParameter(47, "EmptyText", L["ExpensiveEmptyText"].Value);
        builder.AddComponentParameter(48, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
        // ApiStateView calls this fragment with a response, which then renders through
        // RenderResponse.
        builder.AddAttribute(49, "ChildContent",
            (RenderFragment<ExpensiveRequestsResponse>)(response => content => RenderResponse(content, response)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the three summary cards, the Haiku estimate note when it applies, the list section
    /// with its date range and table, and the pricing note.
    /// </summary>
    private void RenderResponse(RenderTreeBuilder builder, ExpensiveRequestsResponse r)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "stat-grid");

        builder.OpenComponent<StatCard>(52);
        builder.AddComponentParameter(53, "Label", L["ExpensiveCard_CacheWrite1h"].Value);
        builder.AddComponentParameter(54, "Value", Format.Usd(r.CacheWrite1h.CostUsd));
        builder.AddComponentParameter(55, "Sub", CardSub(r.CacheWrite1h, "ExpensiveCardNote_CacheWrite1h"));
        builder.CloseComponent();
        builder.AddMarkupContent(56, "\r\n        ");

        builder.OpenComponent<StatCard>(57);
        builder.AddComponentParameter(58, "Label", L["ExpensiveCard_FastMode"].Value);
        builder.AddComponentParameter(59, "Value", Format.Usd(r.FastMode.CostUsd));
        builder.AddComponentParameter(60, "Sub", CardSub(r.FastMode, "ExpensiveCardNote_FastMode"));
        builder.CloseComponent();
        builder.AddMarkupContent(61, "\r\n        ");

        builder.OpenComponent<StatCard>(62);
        builder.AddComponentParameter(63, "Label", L["ExpensiveCard_HaikuOver100k"].Value);
        builder.AddComponentParameter(64, "Value", Format.Usd(r.HaikuOver100k.CostUsd));
        builder.AddComponentParameter(65, "Sub", CardSub(r.HaikuOver100k, "ExpensiveCardNote_HaikuOver100k"));
        // The estimated tag is added as child content of the Haiku card only when that card counts
        // at least one request.
        builder.AddAttribute(66, "ChildContent", (RenderFragment)(card =>
        {
            if (r.HaikuOver100k.Requests > 0)
            {
                card.OpenElement(67, "p");
                card.AddAttribute(68, "class", "stat-sub");
                card.OpenElement(69, "span");
                card.AddAttribute(70, "class", "chip chip-estimated");
                card.AddContent(71, L["ExpensiveEstimatedTag"].Value);
                card.CloseElement();
                card.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The note under the cards follows the same rule as the tag: it appears only when there
        // are Haiku requests.
        if (r.HaikuOver100k.Requests > 0)
        {
            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "note");
            builder.AddAttribute(74, "id", "haiku-estimate-note");
            builder.AddContent(75, L["ExpensiveHaikuEstimate"].Value);
            builder.CloseElement();
        }

        // Keyed by the filter the response reports, not the page's Filter, and reused as the
        // heading, the scroll region label and the table caption.
        var listTitle = L[$"ExpensiveList_{r.Filter}"].Value;

        builder.OpenElement(76, "section");
        builder.AddAttribute(77, "class", "card");
        builder.AddAttribute(78, "aria-labelledby", "h-expensive");
        builder.OpenElement(79, "h2");
        builder.AddAttribute(80, "id", "h-expensive");
        builder.AddContent(81, listTitle);
        builder.CloseElement();
        builder.AddMarkupContent(82, "\r\n        ");
        builder.OpenElement(83, "p");
        builder.AddAttribute(84, "class", "muted");
        builder.AddContent(85, Format.Date(r.From));
        builder.AddMarkupContent(86, " – ");
        builder.AddContent(87, Format.Date(r.To));
        builder.CloseElement();

        // With no items the section still shows its heading and date range, followed by the empty
        // text.
        if (r.Items.Count == 0)
        {
            builder.OpenElement(88, "p");
            builder.AddAttribute(89, "class", "muted");
            builder.AddContent(90, L["ExpensiveEmptyText"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<ScrollRegion>(91);
            builder.AddComponentParameter(92, "Label", listTitle);
            builder.AddAttribute(93, "ChildContent", (RenderFragment)(region => RenderRequestTable(region, r, listTitle)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        // These sequence numbers follow the ones used by the table methods so no two call sites
        // share a number.
        builder.AddMarkupContent(286, "\r\n    ");
        builder.OpenComponent<PricingNote>(287);
        builder.CloseComponent();
    }

    /// <summary>
    /// Seven column headers; RenderCalculation's colspan depends on this count.
    /// </summary>
    private void RenderRequestTable(RenderTreeBuilder builder, ExpensiveRequestsResponse r, string listTitle)
    {
        builder.OpenElement(94, "table");
        builder.AddAttribute(95, "class", "expensive-table stack");
        builder.AddAttribute(96, "role", "table");
        builder.OpenElement(97, "caption");
        builder.AddAttribute(98, "class", "sr-only");
        builder.AddContent(99, listTitle);
        builder.CloseElement();
        builder.AddMarkupContent(100, "\r\n                ");

        builder.OpenElement(101, "thead");
        builder.AddAttribute(102, "role", "rowgroup");
        builder.OpenElement(103, "tr");
        builder.AddAttribute(104, "role", "row");
        builder.OpenElement(105, "th");
        builder.AddAttribute(106, "scope", "col");
        builder.AddAttribute(107, "role", "columnheader");
        builder.AddContent(108, L["ExpensiveColumnRank"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(109, "\r\n                        ");
        builder.OpenElement(110, "th");
        builder.AddAttribute(111, "scope", "col");
        builder.AddAttribute(112, "role", "columnheader");
        builder.AddContent(113, L["ColumnWhen"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(114, "\r\n                        ");
        builder.OpenElement(115, "th");
        builder.AddAttribute(116, "scope", "col");
        builder.AddAttribute(117, "role", "columnheader");
        builder.AddContent(118, L["ExpensiveColumnModelAgent"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(119, "\r\n                        ");
        builder.OpenElement(120, "th");
        builder.AddAttribute(121, "scope", "col");
        builder.AddAttribute(122, "role", "columnheader");
        builder.AddContent(123, L["ColumnProject"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(124, "\r\n                        ");
        builder.OpenElement(125, "th");
        builder.AddAttribute(126, "scope", "col");
        builder.AddAttribute(127, "role", "columnheader");
        builder.AddContent(128, L["ColumnFlags"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n                        ");
        builder.OpenElement(130, "th");
        builder.AddAttribute(131, "scope", "col");
        builder.AddAttribute(132, "class", "num");
        builder.AddAttribute(133, "role", "columnheader");
        builder.AddContent(134, L["ColumnCost"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(135, "\r\n                        ");
        builder.OpenElement(136, "th");
        builder.AddAttribute(137, "scope", "col");
        builder.AddAttribute(138, "role", "columnheader");
        builder.AddContent(139, L["ExpensiveColumnAction"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Each item adds two rowgroups to the same table: its summary row and its calculation
        // body.
        foreach (var item in r.Items)
        {
            RenderRequest(builder, item);
        }

        builder.CloseElement();
    }

    private void RenderRequest(RenderTreeBuilder builder, ExpensiveRequest item)
    {
        // Rank is the key for expanded, CalcId and the toggle, so distinct ranks in a response
        // keep each button tied to its own row.
        var rank = item.Rank;
        var open = expanded.Contains(rank);

        builder.OpenElement(140, "tbody");
        builder.AddAttribute(141, "role", "rowgroup");
        builder.OpenElement(142, "tr");
        builder.AddAttribute(143, "role", "row");

        builder.OpenElement(144, "th");
        builder.AddAttribute(145, "scope", "row");
        builder.AddAttribute(146, "role", "rowheader");
        builder.AddAttribute(147, "data-label", L["ExpensiveColumnRank"].Value);
        builder.AddContent(148, rank);
        builder.CloseElement();
        builder.AddMarkupContent(149, "\r\n                            ");

        builder.OpenElement(150, "td");
        builder.AddAttribute(151, "role", "cell");
        builder.AddAttribute(152, "data-label", L["ColumnWhen"].Value);
        builder.AddContent(153, Format.DateTime(item.Request.Timestamp));
        builder.CloseElement();
        builder.AddMarkupContent(154, "\r\n                            ");

        builder.OpenElement(155, "td");
        builder.AddAttribute(156, "role", "cell");
        builder.AddAttribute(157, "data-label", L["ExpensiveColumnModelAgent"].Value);
        builder.AddContent(158, Labels.Model(item.Request.Model));
        builder.AddMarkupContent(159, "\r\n                                ");
        builder.OpenElement(160, "span");
        builder.AddAttribute(161, "class", "muted");
        builder.AddMarkupContent(162, "· ");
        builder.AddContent(163, AgentName(item.Request.AttributionAgent));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\r\n                            ");

        builder.OpenElement(165, "td");
        builder.AddAttribute(166, "role", "cell");
        builder.AddAttribute(167, "data-label", L["ColumnProject"].Value);
        builder.AddContent(168, Labels.Project(item.Request.ProjectName));
        builder.CloseElement();
        builder.AddMarkupContent(169, "\r\n                            ");

        builder.OpenElement(170, "td");
        builder.AddAttribute(171, "role", "cell");
        builder.AddAttribute(172, "data-label", L["ColumnFlags"].Value);
        builder.OpenComponent<FlagChips>(173);
        builder.AddComponentParameter(174, "Flags", item.Request.Flags);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(175, "\r\n                            ");

        builder.OpenElement(176, "td");
        builder.AddAttribute(177, "class", "num");
        builder.AddAttribute(178, "role", "cell");
        builder.AddAttribute(179, "data-label", L["ColumnCost"].Value);
        // A request with no cost shows the NoPrice text instead of an amount.
        builder.AddContent(180, item.Request.CostUsd is { } cost ? Format.Usd(cost) : L["NoPrice"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(181, "\r\n                            ");

        builder.OpenElement(182, "td");
        builder.AddAttribute(183, "role", "cell");
        builder.AddAttribute(184, "data-label", L["ExpensiveColumnAction"].Value);
        builder.OpenElement(185, "button");
        builder.AddAttribute(186, "type", "button");
        builder.AddAttribute(187, "class", "btn");
        builder.AddAttribute(188, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(189, "aria-controls", CalcId(rank));
        // The accessible label is formatted with the rank so each button names the row it
        // controls.
        builder.AddAttribute(190, "aria-label", L[open ? "CalcHideOf" : "CalcViewOf", rank].Value);
        builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(rank)));
        builder.AddContent(192, L[open ? "CalcHide" : "CalcView"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(193, "\r\n                    ");

        builder.OpenElement(194, "tbody");
        builder.AddAttribute(195, "id", CalcId(rank));
        builder.AddAttribute(196, "role", "rowgroup");
        // Blazor leaves out a boolean attribute set to false, so the body is hidden only while the
        // row is closed.
        builder.AddAttribute(197, "hidden", !open);
        // The calculation is built only while open; a closed row renders an empty hidden rowgroup
        // that still carries the id aria-controls points to.
        if (open)
        {
            RenderCalculation(builder, item);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Fills the expanded rowgroup with the component table, total, optional multiplier and rate,
    /// pricing version, reasons and a link to the session.
    /// </summary>
    private void RenderCalculation(RenderTreeBuilder builder, ExpensiveRequest item)
    {
        var detail = item.Detail;

        builder.OpenElement(198, "tr");
        builder.AddAttribute(199, "class", "child-row");
        builder.AddAttribute(200, "role", "row");
        builder.OpenElement(201, "td");
        builder.AddAttribute(202, "role", "cell");
        // Spans all seven columns of the main table.
        builder.AddAttribute(203, "colspan", "7");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "calc-panel");

        builder.OpenElement(206, "h3");
        builder.AddContent(207, L["CalcTitle", Format.DateTime(item.Request.Timestamp)].Value);
        builder.CloseElement();

        // Tool-reported costs have no components to list, so the table and its unit note are left
        // out.
        if (!ToolReported(detail))
        {
            builder.OpenElement(208, "table");
            builder.AddAttribute(209, "class", "calc-table");
            builder.AddAttribute(210, "role", "table");
            builder.OpenElement(211, "thead");
            builder.AddAttribute(212, "role", "rowgroup");
            builder.OpenElement(213, "tr");
            builder.AddAttribute(214, "role", "row");
            builder.OpenElement(215, "th");
            builder.AddAttribute(216, "scope", "col");
            builder.AddAttribute(217, "role", "columnheader");
            builder.AddContent(218, L["CalcColumnComponent"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(219, "\r\n                                                    ");
            builder.OpenElement(220, "th");
            builder.AddAttribute(221, "scope", "col");
            builder.AddAttribute(222, "class", "num");
            builder.AddAttribute(223, "role", "columnheader");
            builder.AddContent(224, L["CalcColumnQuantity"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(225, "\r\n                                                    ");
            builder.OpenElement(226, "th");
            builder.AddAttribute(227, "scope", "col");
            builder.AddAttribute(228, "class", "num");
            builder.AddAttribute(229, "role", "columnheader");
            builder.AddContent(230, L["CalcColumnUnit"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(231, "\r\n                                                    ");
            builder.OpenElement(232, "th");
            builder.AddAttribute(233, "scope", "col");
            builder.AddAttribute(234, "class", "num");
            builder.AddAttribute(235, "role", "columnheader");
            builder.AddContent(236, L["CalcColumnAmount"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(237, "\r\n                                            ");

            builder.OpenElement(238, "tbody");
            builder.AddAttribute(239, "role", "rowgroup");
            foreach (var component in detail.Components)
            {
                builder.OpenElement(240, "tr");
                builder.AddAttribute(241, "role", "row");
                builder.OpenElement(242, "th");
                builder.AddAttribute(243, "scope", "row");
                builder.AddAttribute(244, "role", "rowheader");
                builder.AddContent(245, ComponentName(component.Component));
                builder.CloseElement();
                builder.AddMarkupContent(246, "\r\n                                                        ");
                builder.OpenElement(247, "td");
                builder.AddAttribute(248, "class", "num");
                builder.AddAttribute(249, "role", "cell");
                builder.AddContent(250, Format.Int(component.Quantity));
                builder.CloseElement();
                builder.AddMarkupContent(251, "\r\n                                                        ");
                builder.OpenElement(252, "td");
                builder.AddAttribute(253, "class", "num");
                builder.AddAttribute(254, "role", "cell");
                builder.AddContent(255, Format.Rate(component.UnitPriceUsd));
                builder.CloseElement();
                builder.AddMarkupContent(256, "\r\n                                                        ");
                builder.OpenElement(257, "td");
                builder.AddAttribute(258, "class", "num");
                builder.AddAttribute(259, "role", "cell");
                builder.AddContent(260, Format.Usd(component.AmountUsd));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(261, "\r\n                                        ");

            builder.OpenElement(262, "p");
            builder.AddAttribute(263, "class", "muted");
            builder.AddContent(264, L["CalcUnitNote"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(265, "p");
        builder.AddAttribute(266, "class", "calc-total");
        // A missing total shows the no-price text instead of an amount.
        builder.AddContent(267, detail.TotalUsd is { } total
            ? L["CalcTotal", Format.Usd(total)].Value
            : L["CalcNoPrice"].Value);
        builder.CloseElement();

        // Shown only when the multiplier differs from exactly 1; decimal comparison treats 1.0m as
        // equal to 1m, so that value is hidden too.
        if (detail.Multiplier != 1m)
        {
            builder.OpenElement(268, "p");
            builder.AddContent(269, L["CalcMultiplier", Format.Multiplier(detail.Multiplier)].Value);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(detail.RateKey))
        {
            builder.OpenElement(270, "p");
            builder.AddContent(271, L["CalcRate", detail.RateKey].Value);
            builder.CloseElement();
        }

        builder.OpenElement(272, "p");
        builder.AddAttribute(273, "class", "muted");
        builder.AddContent(274, L["CalcPricingVersion", detail.PricingVersion].Value);
        builder.CloseElement();

        // Every reason is listed through ReasonText, including the tool-reported-cost marker that
        // changed the layout above.
        if (detail.Reasons.Count > 0)
        {
            builder.OpenElement(275, "h4");
            builder.AddContent(276, L["CalcReasons"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(277, "\r\n                                            ");
            builder.OpenElement(278, "ul");
            builder.AddAttribute(279, "class", "calc-reasons");
            foreach (var reason in detail.Reasons)
            {
                builder.OpenElement(280, "li");
                builder.AddContent(281, ReasonText(reason));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(282, "p");
        builder.OpenElement(283, "a");
        // Relative link; EscapeDataString keeps a session id with slashes or spaces inside a
        // single path segment.
        builder.AddAttribute(284, "href", "sessoes/" + Uri.EscapeDataString(item.Request.SessionId));
        builder.AddContent(285, L["CalcOpenSession"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Closes the panel div, the cell and the row opened at the top.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
