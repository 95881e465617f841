/*
 * Renders a two-tab band that switches between a table of top projects and a table of requests
 * needing attention, following the WAI-ARIA tab pattern. One field, active, drives everything. It
 * sets aria-selected and the roving tabindex on both buttons, and it sets the hidden flag on both
 * panels. Clicks go through Select, and arrow/Home/End keys go through KeyAsync, which also moves
 * focus using the element references captured during rendering. Each panel falls back to a muted
 * sentence when its list is empty, and otherwise wraps its table in a ScrollRegion.
 */
namespace TokensUsage.Web.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

/// <summary>
/// Overview's Top projects / Attention now band as a real tablist
/// (WAI-ARIA authoring practices): roving tabindex, Left/Right/Home/End
/// switching, focus followed to the newly selected tab. The tabs show/hide the
/// panels; both keep their markup in the DOM.
/// </summary>
public class ProjectsAttentionTabs : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array so an unset value renders the "nothing in period" message rather
    /// than failing on Count.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<BreakdownRow> Projects { get; set; } = Array.Empty<BreakdownRow>();
    /// <summary>
    /// The count of this list is also shown as a badge on the second tab, so it is visible even
    /// while the panel is hidden.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<RequestItem> Attention { get; set; } = Array.Empty<RequestItem>();

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageLabels Labels { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;

    /// <summary>
    /// One slot per tab, in tab order. Its length is the modulus for wrap-around navigation in
    /// KeyAsync, so adding a tab means growing this array and capturing the new button's reference.
    /// </summary>
    private readonly ElementReference[] tabs = new ElementReference[2];
    /// <summary>
    /// Index of the selected tab: 0 for projects and 1 for attention. It starts at 0, so the
    /// projects panel is shown on first render.
    /// </summary>
    private int active;

    /// <summary>
    /// A plain field write; the component re-renders afterwards because the click callback is
    /// created with this component as receiver.
    /// </summary>
    private void Select(int index) => active = index;

    private async Task KeyAsync(KeyboardEventArgs e, int from)
    {
        // Wraps at both ends. For example, ArrowRight from tab 1 gives (1+1)%2 = 0, and ArrowLeft
        // from tab 0 gives (0+2-1)%2 = 1; adding tabs.Length first keeps the left result
        // non-negative.
        int next = e.Key switch
        {
            "ArrowRight" => (from + 1) % tabs.Length,
            "ArrowLeft" => (from + tabs.Length - 1) % tabs.Length,
            "Home" => 0,
            "End" => tabs.Length - 1,
            _ => -1,
        };
        // Any other key, such as Tab or Enter, yields -1 and leaves selection and focus alone, so
        // normal keyboard behaviour is not disturbed.
        if (next < 0)
        {
            return;
        }
        // Selection changes before the focus call, so if focusing fails the new tab is still the
        // selected one after the re-render.
        active = next;
        try
        {
            // Focus must follow selection, because the tab losing selection gets tabindex -1. The
            // reference is available only after a render has captured it, which has always
            // happened by the time a key event arrives.
            await tabs[next].FocusAsync();
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor uses to match frames between renders. Keep
    /// them constant and unique within each builder, and do not compute them or reorder them when
    /// editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card tabs-card");

        // The tab strip.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tablist");
        builder.AddAttribute(4, "role", "tablist");
        builder.AddAttribute(5, "aria-label", L["OverviewTabsLabel"].Value);

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "role", "tab");
        builder.AddAttribute(9, "id", "tab-projects");
        builder.AddAttribute(10, "aria-controls", "panel-projects");
        // Only one tab is selected and only the selected tab sits in the Tab order (tabindex 0).
        // The other tab is reached with the arrow keys.
        builder.AddAttribute(11, "aria-selected", active == 0 ? "true" : "false");
        builder.AddAttribute(12, "tabindex", active == 0 ? 0 : -1);
        // Created with this component as receiver, so the component re-renders after the handler
        // and the new active value reaches the attributes.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(0)));
        builder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => KeyAsync(e, 0)));
        // Runs after each render and stores the live button so KeyAsync can focus it.
        builder.AddElementReferenceCapture(15, reference => tabs[0] = reference);
        builder.AddContent(16, L["TopProjects"].Value);
        builder.CloseElement();
        // Whitespace between the buttons, kept as static markup.
        builder.AddMarkupContent(17, "\r\n        ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "role", "tab");
        builder.AddAttribute(21, "id", "tab-attention");
        builder.AddAttribute(22, "aria-controls", "panel-attention");
        builder.AddAttribute(23, "aria-selected", active == 1 ? "true" : "false");
        builder.AddAttribute(24, "tabindex", active == 1 ? 0 : -1);
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(1)));
        builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => KeyAsync(e, 1)));
        builder.AddElementReferenceCapture(27, reference => tabs[1] = reference);
        builder.AddContent(28, L["AttentionTitle"].Value);
        builder.AddContent(29, " ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "tab-count");
        builder.AddAttribute(32, "data-attention-count");
        // The raw number of attention items; no formatting is applied.
        builder.AddContent(33, Attention.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n    ");

        // Top projects panel.
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "role", "tabpanel");
        builder.AddAttribute(37, "id", "panel-projects");
        builder.AddAttribute(38, "aria-labelledby", "tab-projects");
        // A boolean attribute: Blazor emits hidden when the value is true and omits it when false.
        // The inactive panel's markup therefore stays in the DOM and is only hidden from view.
        builder.AddAttribute(39, "hidden", active != 0);
        // An empty list shows a single muted sentence instead of an empty table inside a scroll
        // region.
        if (Projects.Count == 0)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "muted");
            builder.AddContent(42, L["NothingInPeriod"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<ScrollRegion>(43);
            // The same localized title is used for the scroll region's label, the tab text and the
            // hidden caption.
            builder.AddComponentParameter(44, "Label", L["TopProjects"].Value);
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(46, "table");
                inner.AddAttribute(47, "class", "stack");
                // The explicit ARIA roles repeat the native table semantics on every element, so
                // the table keeps them whatever the "stack" class changes in layout.
                inner.AddAttribute(48, "role", "table");

                inner.OpenElement(49, "caption");
                inner.AddAttribute(50, "class", "sr-only");
                inner.AddContent(51, L["TopProjects"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(52, "\r\n                    ");

                inner.OpenElement(53, "thead");
                inner.AddAttribute(54, "role", "rowgroup");
                inner.OpenElement(55, "tr");
                inner.AddAttribute(56, "role", "row");
                inner.OpenElement(57, "th");
                inner.AddAttribute(58, "scope", "col");
                inner.AddAttribute(59, "role", "columnheader");
                inner.AddContent(60, L["ColumnProject"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(61, "\r\n                            ");
                inner.OpenElement(62, "th");
                inner.AddAttribute(63, "scope", "col");
                inner.AddAttribute(64, "class", "num");
                inner.AddAttribute(65, "role", "columnheader");
                inner.AddContent(66, L["CostMonth"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(67, "\r\n                            ");
                inner.OpenElement(68, "th");
                inner.AddAttribute(69, "scope", "col");
                inner.AddAttribute(70, "class", "num");
                inner.AddAttribute(71, "role", "columnheader");
                inner.AddContent(72, L["ColumnShare"].Value);
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(73, "\r\n                    ");

                inner.OpenElement(74, "tbody");
                inner.AddAttribute(75, "role", "rowgroup");
                // One row per project, in the order given. No sorting or limit is applied here.
                foreach (BreakdownRow row in Projects)
                {
                    inner.OpenElement(76, "tr");
                    inner.AddAttribute(77, "role", "row");
                    inner.OpenElement(78, "th");
                    inner.AddAttribute(79, "scope", "row");
                    inner.AddAttribute(80, "role", "rowheader");
                    inner.AddContent(81, Labels.Project(row));
                    inner.CloseElement();
                    inner.AddMarkupContent(82, "\r\n                                ");
                    inner.OpenElement(83, "td");
                    inner.AddAttribute(84, "class", "num");
                    inner.AddAttribute(85, "role", "cell");
                    // Each cell repeats its column heading in data-label, so the value can still
                    // be identified away from the header row.
                    inner.AddAttribute(86, "data-label", L["CostMonth"].Value);
                    inner.AddContent(87, Format.Usd(row.Totals.CostUsd));
                    inner.CloseElement();
                    inner.AddMarkupContent(88, "\r\n                                ");
                    inner.OpenElement(89, "td");
                    inner.AddAttribute(90, "class", "num");
                    inner.AddAttribute(91, "role", "cell");
                    inner.AddAttribute(92, "data-label", L["ColumnShare"].Value);
                    // Shows the row's Share as a percentage; how the value is scaled is left to
                    // Format.Percent.
                    inner.AddContent(93, Format.Percent(row.Share));
                    inner.CloseElement();
                    inner.CloseElement();
                }
                inner.CloseElement();

                inner.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n\r\n    ");

        // Attention now panel.
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "role", "tabpanel");
        builder.AddAttribute(97, "id", "panel-attention");
        builder.AddAttribute(98, "aria-labelledby", "tab-attention");
        // Uses the same hidden rule as the projects panel, keyed to index 1.
        builder.AddAttribute(99, "hidden", active != 1);
        if (Attention.Count == 0)
        {
            builder.OpenElement(100, "p");
            builder.AddAttribute(101, "class", "muted");
            builder.AddContent(102, L["AttentionEmpty"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<ScrollRegion>(103);
            builder.AddComponentParameter(104, "Label", L["AttentionTitle"].Value);
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(106, "table");
                inner.AddAttribute(107, "class", "stack");
                inner.AddAttribute(108, "role", "table");

                inner.OpenElement(109, "caption");
                inner.AddAttribute(110, "class", "sr-only");
                inner.AddContent(111, L["AttentionTitle"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(112, "\r\n                    ");

                inner.OpenElement(113, "thead");
                inner.AddAttribute(114, "role", "rowgroup");
                inner.OpenElement(115, "tr");
                inner.AddAttribute(116, "role", "row");
                inner.OpenElement(117, "th");
                inner.AddAttribute(118, "scope", "col");
                inner.AddAttribute(119, "role", "columnheader");
                inner.AddContent(120, L["ColumnWhen"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(121, "\r\n                            ");
                inner.OpenElement(122, "th");
                inner.AddAttribute(123, "scope", "col");
                inner.AddAttribute(124, "role", "columnheader");
                inner.AddContent(125, L["ColumnProject"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(126, "\r\n                            ");
                inner.OpenElement(127, "th");
                inner.AddAttribute(128, "scope", "col");
                inner.AddAttribute(129, "role", "columnheader");
                inner.AddContent(130, L["ColumnModel"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(131, "\r\n                            ");
                inner.OpenElement(132, "th");
                inner.AddAttribute(133, "scope", "col");
                inner.AddAttribute(134, "class", "num");
                inner.AddAttribute(135, "role", "columnheader");
                inner.AddContent(136, L["ColumnCost"].Value);
                inner.CloseElement();
                inner.AddMarkupContent(137, "\r\n                            ");
                inner.OpenElement(138, "th");
                inner.AddAttribute(139, "scope", "col");
                inner.AddAttribute(140, "role", "columnheader");
                inner.AddContent(141, L["ColumnFlags"].Value);
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(142, "\r\n                    ");

                inner.OpenElement(143, "tbody");
                inner.AddAttribute(144, "role", "rowgroup");
                foreach (RequestItem item in Attention)
                {
                    inner.OpenElement(145, "tr");
                    inner.AddAttribute(146, "role", "row");
                    inner.OpenElement(147, "td");
                    inner.AddAttribute(148, "role", "cell");
                    inner.AddAttribute(149, "data-label", L["ColumnWhen"].Value);
                    inner.AddContent(150, Format.DateTime(item.Timestamp));
                    inner.CloseElement();
                    inner.AddMarkupContent(151, "\r\n                                ");
                    inner.OpenElement(152, "td");
                    inner.AddAttribute(153, "role", "cell");
                    inner.AddAttribute(154, "data-label", L["ColumnProject"].Value);
                    inner.AddContent(155, Labels.Project(item.ProjectName));
                    inner.CloseElement();
                    inner.AddMarkupContent(156, "\r\n                                ");
                    inner.OpenElement(157, "td");
                    inner.AddAttribute(158, "role", "cell");
                    inner.AddAttribute(159, "data-label", L["ColumnModel"].Value);
                    inner.AddContent(160, Labels.Model(item.Model));
                    inner.CloseElement();
                    inner.AddMarkupContent(161, "\r\n                                ");
                    inner.OpenElement(162, "td");
                    inner.AddAttribute(163, "class", "num");
                    inner.AddAttribute(164, "role", "cell");
                    inner.AddAttribute(165, "data-label", L["ColumnCost"].Value);
                    // A null cost is shown as the localized "no price" text rather than as zero,
                    // so an unpriced request does not look free.
                    inner.AddContent(166, item.CostUsd is decimal cost ? Format.Usd(cost) : L["NoPrice"].Value);
                    inner.CloseElement();
                    inner.AddMarkupContent(167, "\r\n                                ");
                    inner.OpenElement(168, "td");
                    inner.AddAttribute(169, "role", "cell");
                    inner.AddAttribute(170, "data-label", L["ColumnFlags"].Value);
                    inner.OpenComponent<FlagChips>(171);
                    // The flags value is passed through unchanged; how it is displayed is left to
                    // FlagChips.
                    inner.AddComponentParameter(172, "Flags", item.Flags);
                    inner.CloseComponent();
                    inner.CloseElement();
                    inner.CloseElement();
                }
                inner.CloseElement();

                inner.CloseElement();
            }));
            builder.CloseComponent();
        }
        // The "see all" link sits inside the attention panel, so it is shown even when the list is
        // empty and is hidden together with the panel.
        builder.OpenElement(173, "p");
        builder.OpenElement(174, "a");
        // A relative href, resolved against the page's base address.
        builder.AddAttribute(175, "href", "requisicoes");
        builder.AddContent(176, L["AttentionSeeAll"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
