/*
 * Renders a table of model rates inside a ScrollRegion, using Label both as the region's label and
 * as a screen-reader-only caption. Header cells and body cells are emitted in the same column
 * order. The optional valid-from column is gated by ShowValidFrom in both places, so header and
 * rows always line up. Each row has model, variant, optional valid-from, input, output, cache
 * read, and two cache-write cells. When a rate's cache writes are not priced, both cache-write
 * cells show localized "not charged" text instead of a formatted number.
 */
namespace TokensUsage.Web.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

/// <summary>
/// The live rate table: Input, Output and cache read
/// are the columns a reader needs to audit a bill by eye; the two cache
/// write surcharges follow. A row whose cache writes are not priced
/// renders "not charged" spelled out: absent is not the same as free.
/// </summary>
public class RateTable : ComponentBase
{
    /// <summary>Rows already resolved for the display currency.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<ModelRate> Rates { get; set; } = Array.Empty<ModelRate>();

    /// <summary>What this table is about (a card heading), announced as the table's accessible name.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    /// <summary>A history table also dates when each rate took effect.</summary>
    [Parameter] public bool ShowValidFrom { get; set; }

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageLabels Labels { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor uses to diff between renders. Numbers inside
    /// the loop repeat for every row, which is expected, but each must stay unique within the
    /// builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ScrollRegion>(0);
        builder.AddComponentParameter(1, "Label", Label);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenElement(3, "table");

            inner.OpenElement(4, "caption");
            inner.AddAttribute(5, "class", "sr-only");
            inner.AddContent(6, Label);
            inner.CloseElement();
            inner.AddMarkupContent(7, "\r\n        ");

            inner.OpenElement(8, "thead");
            inner.OpenElement(9, "tr");
            inner.OpenElement(10, "th");
            inner.AddAttribute(11, "scope", "col");
            inner.AddContent(12, L["ColumnModel"].Value);
            inner.CloseElement();
            inner.AddMarkupContent(13, "\r\n                ");
            inner.OpenElement(14, "th");
            inner.AddAttribute(15, "scope", "col");
            inner.AddContent(16, L["ColumnVariant"].Value);
            inner.CloseElement();
            // This header must be guarded by the same flag as the row cell further down. If only
            // one of them is shown, every later column shifts by one.
            if (ShowValidFrom)
            {
                inner.OpenElement(17, "th");
                inner.AddAttribute(18, "scope", "col");
                inner.AddContent(19, L["ColumnValidFrom"].Value);
                inner.CloseElement();
            }
            inner.OpenElement(20, "th");
            inner.AddAttribute(21, "scope", "col");
            inner.AddAttribute(22, "class", "num");
            inner.AddContent(23, L["RateInput"].Value);
            inner.CloseElement();
            inner.AddMarkupContent(24, "\r\n                ");
            inner.OpenElement(25, "th");
            inner.AddAttribute(26, "scope", "col");
            inner.AddAttribute(27, "class", "num");
            inner.AddContent(28, L["RateOutput"].Value);
            inner.CloseElement();
            inner.AddMarkupContent(29, "\r\n                ");
            inner.OpenElement(30, "th");
            inner.AddAttribute(31, "scope", "col");
            inner.AddAttribute(32, "class", "num");
            inner.AddContent(33, L["RateCacheRead"].Value);
            inner.CloseElement();
            inner.AddMarkupContent(34, "\r\n                ");
            inner.OpenElement(35, "th");
            inner.AddAttribute(36, "scope", "col");
            inner.AddAttribute(37, "class", "num");
            inner.AddContent(38, L["RateCacheWrite5m"].Value);
            inner.CloseElement();
            inner.AddMarkupContent(39, "\r\n                ");
            inner.OpenElement(40, "th");
            inner.AddAttribute(41, "scope", "col");
            inner.AddAttribute(42, "class", "num");
            inner.AddContent(43, L["RateCacheWrite1h"].Value);
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(44, "\r\n        ");

            inner.OpenElement(45, "tbody");
            // Rows appear in the given order. An empty list still renders the caption and header
            // over an empty body.
            foreach (ModelRate rate in Rates)
            {
                inner.OpenElement(46, "tr");

                // The model name is the row header, with optional muted notes stacked beneath it
                // after line breaks.
                inner.OpenElement(47, "th");
                inner.AddAttribute(48, "scope", "row");
                inner.AddContent(49, Labels.Model(rate.Model));
                // The property pattern skips both null and empty alias lists. For example, aliases
                // ["a", "b"] are joined to "a, b" and passed as the argument of the localized
                // format string.
                if (rate.Aliases is { Count: > 0 } aliases)
                {
                    inner.AddMarkupContent(50, "<br>");
                    inner.OpenElement(51, "span");
                    inner.AddAttribute(52, "class", "muted");
                    inner.AddContent(53, L["ModelAliases", string.Join(", ", aliases)].Value);
                    inner.CloseElement();
                }
                if (rate.NeedsVerification)
                {
                    inner.AddMarkupContent(54, "<br>");
                    inner.OpenElement(55, "span");
                    inner.AddAttribute(56, "class", "muted");
                    inner.AddContent(57, L["ModelToVerify"].Value);
                    inner.CloseElement();
                }
                inner.CloseElement();
                inner.AddMarkupContent(58, "\r\n                    ");

                inner.OpenElement(59, "td");
                inner.AddContent(60, Labels.Variant(rate.Variant));
                inner.CloseElement();

                if (ShowValidFrom)
                {
                    inner.OpenElement(61, "td");
                    // A missing date renders an empty cell rather than skipping the cell, which
                    // keeps the row the same width as the header.
                    inner.AddContent(62, rate.ValidFrom is DateOnly from ? Format.Date(from) : "");
                    inner.CloseElement();
                }

                inner.OpenElement(63, "td");
                inner.AddAttribute(64, "class", "num");
                // Each value is formatted by Format.Rate. Its unit is taken from the field name
                // (per million tokens), and the currency comes from the caller's already-resolved
                // rows.
                inner.AddContent(65, Format.Rate(rate.InputPerMTok));
                inner.CloseElement();
                inner.AddMarkupContent(66, "\r\n                    ");
                inner.OpenElement(67, "td");
                inner.AddAttribute(68, "class", "num");
                inner.AddContent(69, Format.Rate(rate.OutputPerMTok));
                inner.CloseElement();
                inner.AddMarkupContent(70, "\r\n                    ");
                inner.OpenElement(71, "td");
                inner.AddAttribute(72, "class", "num");
                inner.AddContent(73, Format.Rate(rate.CacheReadPerMTok));
                inner.CloseElement();

                // This one flag decides both cache-write cells together. There is no case where
                // one is priced and the other is not.
                if (rate.CacheWritePriced)
                {
                    inner.OpenElement(74, "td");
                    inner.AddAttribute(75, "class", "num");
                    inner.AddContent(76, Format.Rate(rate.CacheWrite5mPerMTok));
                    inner.CloseElement();
                    inner.AddMarkupContent(77, "\r\n                        ");
                    inner.OpenElement(78, "td");
                    inner.AddAttribute(79, "class", "num");
                    inner.AddContent(80, Format.Rate(rate.CacheWrite1hPerMTok));
                    inner.CloseElement();
                }
                else
                {
                    // An unpriced cache write is stated in words rather than shown as zero or left
                    // blank, and both cells are emitted so the row keeps its column count.
                    inner.OpenElement(81, "td");
                    inner.AddAttribute(82, "class", "num");
                    inner.AddContent(83, L["RateNotCharged"].Value);
                    inner.CloseElement();
                    inner.AddMarkupContent(84, "\r\n                        ");
                    inner.OpenElement(85, "td");
                    inner.AddAttribute(86, "class", "num");
                    inner.AddContent(87, L["RateNotCharged"].Value);
                    inner.CloseElement();
                }

                inner.CloseElement();
            }
            inner.CloseElement();

            inner.CloseElement();
        }));
        builder.CloseComponent();
    }
}
