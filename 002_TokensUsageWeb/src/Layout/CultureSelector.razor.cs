/*
 * Renders a labelled language drop-down whose selected option follows the current UI culture, and
 * reacts to its change event. A change is dropped when AppCultures rejects the value or when it
 * equals the culture already in use. Otherwise the choice is stored through AppCultures over JS
 * interop, and the page is reloaded only when that store reports success.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace TokensUsage.Web.Layout;

/// <summary>
/// Selector de idioma (pt-BR / en). Guarda la cultura elegida y recarga la página entera para que las
/// cadenas ya renderizadas se muestren en el nuevo idioma.
/// </summary>
public class CultureSelector : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private async Task ChangeAsync(ChangeEventArgs args)
    {
        var newCulture = args.Value?.ToString();
        // Choosing the option that is already active, for example "en" while
        // CultureInfo.CurrentUICulture.Name is "en", returns early and so causes no reload.
        if (!AppCultures.IsSupported(newCulture) || newCulture == CultureInfo.CurrentUICulture.Name)
        {
            return;
        }

        if (await AppCultures.TryStoreAsync(JS, newCulture!))
        {
            // Navigation.Uri reloads the same page, with its query string, so the user stays where
            // they were.
            Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "selector");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", "culture-select");
        builder.AddContent(4, L["Language"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", "culture-select");
        // The select is only preselected when the culture name exactly equals an option value
        // below, "pt-BR" or "en".
        builder.AddAttribute(8, "value", CultureInfo.CurrentUICulture.Name);
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeAsync));

        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "pt-BR");
        builder.AddAttribute(12, "lang", "pt-BR");
        builder.AddMarkupContent(13, "Português (Brasil)");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "option");
        builder.AddAttribute(16, "value", "en");
        builder.AddAttribute(17, "lang", "en");
        builder.AddContent(18, "English");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
