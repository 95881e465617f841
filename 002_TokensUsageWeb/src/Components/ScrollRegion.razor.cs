using Microsoft.AspNetCore.Components;

namespace TokensUsage.Web.Components;

/// <summary>
/// A horizontally scrolling wrapper for a table whose content can exceed a
/// narrow screen.
///
/// <para>Read-only: focusable, named region, keyboard scrollable.</para>
/// </summary>
public partial class ScrollRegion : ComponentBase
{
    /// <summary>
    /// Becomes the region's aria-label; tabindex 0 lets keyboard users focus it and scroll
    /// sideways.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    /// <summary>Optional extra CSS class(es), added to the wrapper.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>The Table, complete — the wrapper adds scroll, nothing else.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }
}
