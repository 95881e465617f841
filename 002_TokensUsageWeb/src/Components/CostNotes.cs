/*
 * Renders the cost footnotes for unpriced and estimated items. Nothing is drawn when both counts
 * are zero or negative. Otherwise a single wrapper div holds one paragraph for each positive
 * count, with its text chosen by Format.Plural from the note key and the count.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>Rodapés de custo "—"/"~": dois aparecem de uma vez quando os dois existem.</summary>
public class CostNotes : ComponentBase
{
    [Inject] private UsageFormat Format { get; set; } = default!;

    [Parameter] public int Unpriced { get; set; }
    [Parameter] public int Estimated { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Returning before OpenElement avoids an empty wrapper div. With Unpriced 2 and Estimated
        // 0, only the first paragraph is emitted.
        if (Unpriced <= 0 && Estimated <= 0)
        {
            return;
        }

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cost-notes");

        if (Unpriced > 0)
        {
            __builder.OpenElement(2, "p");
            __builder.AddAttribute(3, "class", "note");
            __builder.AddContent(4, Format.Plural("UnpricedNote", Unpriced));
            __builder.CloseElement();
        }
        if (Estimated > 0)
        {
            __builder.OpenElement(5, "p");
            __builder.AddAttribute(6, "class", "note");
            __builder.AddContent(7, Format.Plural("EstimatedNote", Estimated));
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
