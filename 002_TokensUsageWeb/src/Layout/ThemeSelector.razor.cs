/*
 * Keeps the selected theme in the choice field, which drives the value of the select. On the first
 * render it asks the JS function tokensUsageTheme.get for the applied theme. It adopts that answer
 * only when it is a known choice that differs from the current one, and then re-renders. On change
 * it checks the value, updates choice and passes the value to tokensUsageTheme.set. A JSException
 * from either call is swallowed, so the component keeps working without the script.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace TokensUsage.Web.Layout;

/// <summary>
/// Selector de tema en la sidebar. Tras el primer render sincroniza el combo con el tema ya aplicado y, a cada
/// cambio, pide a JS que aplique y guarde el nuevo tema.
/// </summary>
public class ThemeSelector : ComponentBase
{
    /// <summary>
    /// These values must equal the option values in BuildRenderTree; anything else, whether it
    /// comes from JS or from the change event, is ignored.
    /// </summary>
    private static readonly string[] Choices = ["system", "light", "dark"];

    /// <summary>
    /// "system" is shown until the JS answer arrives after the first render.
    /// </summary>
    private string choice = "system";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render reads from JS; after that, choice changes only through
        // ChangeAsync.
        if (!firstRender)
        {
            return;
        }

        try
        {
            var current = await JS.InvokeAsync<string>("tokensUsageTheme.get");
            if (current is not null && Choices.Contains(current) && current != choice)
            {
                choice = current;
                // A value adopted in OnAfterRenderAsync is not drawn automatically, so an explicit
                // StateHasChanged is needed to update the select.
                StateHasChanged();
            }
        }
        catch (JSException)
        {
            // Sin respuesta de JS el combo se queda con la opción actual.
        }
    }

    private async Task ChangeAsync(ChangeEventArgs args)
    {
        var value = args.Value?.ToString();
        if (value is null || !Choices.Contains(value))
        {
            return;
        }

        // No StateHasChanged is needed here, because the EventCallback created with this component
        // re-renders it after the handler finishes.
        choice = value;
        try
        {
            await JS.InvokeVoidAsync("tokensUsageTheme.set", value);
        }
        catch (JSException)
        {
            // Si JS falla, el combo conserva la opción elegida.
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "selector");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", "theme-select");
        builder.AddContent(4, L["Theme"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", "theme-select");
        // The select's value comes from choice, so a re-render always restores the option the
        // component last accepted.
        builder.AddAttribute(8, "value", choice);
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeAsync));

        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "system");
        builder.AddContent(12, L["ThemeSystem"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");

        builder.OpenElement(14, "option");
        builder.AddAttribute(15, "value", "light");
        builder.AddContent(16, L["ThemeLight"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");

        builder.OpenElement(18, "option");
        builder.AddAttribute(19, "value", "dark");
        builder.AddContent(20, L["ThemeDark"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
