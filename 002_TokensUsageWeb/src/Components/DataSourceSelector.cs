/*
 * Renders the header drop-down for choosing a data source. It reads the source list and the
 * current choice from the shared DataSourceState and writes the user's pick back through
 * State.Select. Whenever the state raises Changed the component re-renders, so a selection made
 * elsewhere shows up here. The subscription made at initialization is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>Seletor de fonte de dados no cabeçalho. Oculto com uma fonte única.</summary>
public class DataSourceSelector : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private DataSourceState State { get; set; } = default!;

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
    }

    private void OnChanged()
    {
        // Changed may be raised outside the renderer's dispatcher, so the re-render goes through
        // InvokeAsync instead of calling StateHasChanged directly.
        _ = InvokeAsync(StateHasChanged);
    }

    private void ChangeAsync(ChangeEventArgs args)
    {
        // The "all" option has no numeric value, so TryParse fails and Select receives null. A
        // source option's value parses back to that source's Id.
        State.Select(long.TryParse(args.Value?.ToString(), out var id) ? id : null);
    }

    public void Dispose()
    {
        State.Changed -= OnChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing is drawn until the sources are loaded, or when there are zero or one sources,
        // because there is nothing to choose between.
        if (!State.Loaded || State.Sources.Count <= 1) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "selector data-source-selector");

        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "for", "data-source-select");
        __builder.AddContent(4, L["DataSourceLabel"]);
        __builder.CloseElement();

        __builder.AddMarkupContent(5, "\r\n        ");

        __builder.OpenElement(6, "select");
        __builder.AddAttribute(7, "id", "data-source-select");
        __builder.AddAttribute(8, "value", State.Current?.ToString() ?? "");
        __builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeAsync));

        __builder.OpenElement(10, "option");
        __builder.AddAttribute(11, "value");
        // Combinar dados de várias origens (tools) em uma única visão.
        __builder.AddContent(12, L["DataSourceAll"]);
        __builder.CloseElement();

        foreach (var source in State.Sources)
        {
            __builder.OpenElement(13, "option");
            __builder.AddAttribute(14, "value", source.Id);
            __builder.AddContent(15, source.Label);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
