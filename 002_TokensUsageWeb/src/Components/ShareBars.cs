/*
 * Renders a list of horizontal bars, one per item, in the order Items gives them, followed by a
 * details element holding a table of the same items. Each bar's fill width comes from Width
 * applied to the item's Share. The value and percentage texts are shown exactly as ValueText and
 * ShareText supply them, so the caller does all the number formatting. The table is built by
 * BuildTable and handed to ScrollRegion as its child content, captioned with Title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace TokensUsage.Web.Components;

/// <summary>
/// The shared ranked share-bar chart: one labelled bar per item, each
/// proportional to its share of the total, with a collapsible data table
/// that holds the exact numbers.
/// </summary>
public class ShareBars : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array so both loops always have something to walk; an empty list yields
    /// an empty list element and an empty table body.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<ShareItem> Items { get; set; } = Array.Empty<ShareItem>();
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter, EditorRequired] public string Summary { get; set; } = "";
    [Parameter, EditorRequired] public string LabelHeader { get; set; } = "";
    [Parameter, EditorRequired] public string ValueHeader { get; set; } = "";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>The bar width for a share, a percentage and so a valid CSS
    /// value on every runtime.</summary>
    private static string Width(decimal share) =>
        (Math.Clamp(share, 0m, 1m) * 100m).ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "share-bars");

        builder.OpenElement(2, "ul");
        builder.AddAttribute(3, "class", "share-list");
        // Summary names the whole list for assistive technology, because the bar graphics inside
        // it are hidden from it.
        builder.AddAttribute(4, "aria-label", Summary);
        // Each pass reuses the same sequence numbers, which is how loop bodies are numbered in a
        // render tree; without a key, items are matched by position when the tree is diffed.
        foreach (var item in Items)
        {
            builder.OpenElement(5, "li");

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "share-label");
            builder.AddContent(8, item.Label);
            builder.CloseElement();
            // These whitespace text nodes keep the inline spans apart in the rendered markup.
            builder.AddMarkupContent(9, "\r\n                ");

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "share-track");
            // The track and its fill are hidden from assistive technology, since the value and
            // percentage texts beside them carry the same information.
            builder.AddAttribute(12, "aria-hidden", "true");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "share-fill");
            // Width clamps the share into 0 to 1, scales it to percent and prints at most two
            // decimals with a dot separator whatever the culture, so 0.125 gives "width: 12.5%",
            // 1.3 gives "width: 100%" and -0.2 gives "width: 0%".
            builder.AddAttribute(15, "style", "width: " + Width(item.Share) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");

            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "share-value");
            builder.AddContent(19, item.ValueText);
            builder.AddContent(20, " ");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "share-pct");
            builder.AddContent(23, item.ShareText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n    ");

        // With no open attribute, the details element starts collapsed, so the exact numbers
        // appear only after the user expands the summary.
        builder.OpenElement(25, "details");
        builder.AddAttribute(26, "class", "chart-table");
        builder.OpenElement(27, "summary");
        builder.AddContent(28, L["ViewTable"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n        ");
        builder.OpenComponent<ScrollRegion>(30);
        builder.AddComponentParameter(31, "Label", Title);
        // BuildTable is wrapped as a RenderFragment and passed as ScrollRegion's ChildContent,
        // with Title as the region's Label.
        builder.AddAttribute(32, "ChildContent", new RenderFragment(BuildTable));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The data table behind the bars, one row per item.</summary>
    private void BuildTable(RenderTreeBuilder builder)
    {
        // Both this table and the bar list iterate Items, so table rows appear in the same order
        // as the bars.
        builder.OpenElement(33, "table");

        builder.OpenElement(34, "caption");
        builder.AddContent(35, Title);
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n                ");

        builder.OpenElement(37, "thead");
        builder.OpenElement(38, "tr");
        builder.OpenElement(39, "th");
        builder.AddAttribute(40, "scope", "col");
        builder.AddContent(41, LabelHeader);
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n                        ");
        builder.OpenElement(43, "th");
        builder.AddAttribute(44, "scope", "col");
        builder.AddAttribute(45, "class", "num");
        builder.AddContent(46, ValueHeader);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n                        ");
        builder.OpenElement(48, "th");
        builder.AddAttribute(49, "scope", "col");
        builder.AddAttribute(50, "class", "num");
        // The share column heading comes from the localizer, while the label and value headings
        // come from the caller's parameters.
        builder.AddContent(51, L["ColumnShare"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n                ");

        builder.OpenElement(53, "tbody");
        foreach (var row in Items)
        {
            builder.OpenElement(54, "tr");
            builder.OpenElement(55, "td");
            builder.AddContent(56, row.Label);
            builder.CloseElement();
            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "class", "num");
            builder.AddContent(59, row.ValueText);
            builder.CloseElement();
            builder.OpenElement(60, "td");
            builder.AddAttribute(61, "class", "num");
            builder.AddContent(62, row.ShareText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
