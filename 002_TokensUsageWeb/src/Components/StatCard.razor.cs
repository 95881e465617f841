using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TokensUsage.Web.Components;

/// <summary>
/// One headline figure: a label, the value under it, and an optional
/// sub-line, with <see cref="ChildContent"/> rendered beneath as content.
///
/// The owning <c>section</c> is tied to its heading by <c>aria-labelledby</c>
/// with a generated identifier, so each figure is a navigable region on its own.
/// </summary>
public class StatCard : ComponentBase
{
    /// <summary>Numbers the generated identifiers so each instance gets its own.</summary>
    private static int counter;

    /// <summary>A unique identifier for the headline, valid as an HTML and
    /// XML name, so <c>aria-labelledby</c> resolves.</summary>
    private readonly string id = "stat-" + Interlocked.Increment(ref counter);

    /// <summary>
    /// Both parameters are required; an empty value still renders an empty paragraph, so the card
    /// keeps its height.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter, EditorRequired] public string Value { get; set; } = "";
    [Parameter] public string? Sub { get; set; }
    [Parameter] public string? SubClass { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The section points at the heading's id, so the label becomes the region's accessible
        // name.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "stat-card");
        builder.AddAttribute(2, "aria-labelledby", id);

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "class", "stat-label");
        builder.AddContent(6, Label);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "stat-value");
        builder.AddContent(10, Value);
        builder.CloseElement();

        // A null or empty sub-line renders no element at all, not an empty paragraph.
        if (!string.IsNullOrEmpty(Sub))
        {
            builder.OpenElement(11, "p");
            // A null sub class leaves a trailing space in the class list, which the browser
            // ignores.
            builder.AddAttribute(12, "class", "stat-sub " + SubClass);
            builder.AddContent(13, Sub);
            builder.CloseElement();
        }

        // Child content goes inside the section, after the figures, so it belongs to the same
        // labelled region.
        builder.AddContent(14, ChildContent);
        builder.CloseElement();
    }
}
