/*
 * Renders one span chip per request flag, with a CSS class built from the lower-cased enum name
 * and text from Labels.Flag. An empty list renders nothing, and no wrapper element surrounds the
 * chips.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>Chips de flags de uma requisição.</summary>
public class FlagChips : ComponentBase
{
    [Inject] private UsageLabels Labels { get; set; } = default!;

    [Parameter, EditorRequired] public IReadOnlyList<RequestFlag> Flags { get; set; } = Array.Empty<RequestFlag>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        foreach (var flag in Flags)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", $"chip chip-{flag.ToString().ToLowerInvariant()}");
            __builder.AddContent(2, Labels.Flag(flag));
            __builder.CloseElement();
        }
    }
}
