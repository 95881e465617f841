/*
 * Renders the page routed at /not-found inside MainLayout. It sets the browser title to the
 * localized not-found title and the app name joined by a middle dot, then shows a localized
 * heading and explanatory paragraph.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TokensUsage.Web.Layout;

namespace TokensUsage.Web.Pages;

[Route("/not-found")]
[Layout(typeof(MainLayout))]
public class NotFound : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The integer arguments are render-tree sequence numbers that Blazor uses to diff frames,
        // so each must stay unique and in source order within this method.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(2, (string)L["NotFoundTitle"]);
            __builder2.AddMarkupContent(3, " · ");
            __builder2.AddContent(4, (string)L["AppName"]);
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n\r\n");
        __builder.OpenElement(6, "h1");
        __builder.AddContent(7, (string)L["NotFoundTitle"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n");
        __builder.OpenElement(9, "p");
        __builder.AddContent(10, (string)L["NotFoundText"]);
        __builder.CloseElement();
    }
}
