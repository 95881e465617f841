/*
 * Renders up to two drop-down lists, one for tools and one for providers. Each list reads its
 * options and current selection from the injected DataSourceState and writes a change back through
 * SelectTool or SelectProvider. The component subscribes to the state's Changed and
 * ProvidersChanged events in OnInitialized and unsubscribes in Dispose, re-rendering whenever
 * either event fires. Choosing the All option sends null to the state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// The two data-source selectors, the tool filter and the provider filter,
/// shown together and kept in step with <see cref="DataSourceState"/>. Each
/// pairs a visible label with its control and marks up nothing when there is
/// nothing selected and nothing to choose between.
/// </summary>
public class ToolProviderSelector : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageLabels Labels { get; set; } = default!;
    [Inject] private DataSourceState State { get; set; } = default!;

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
        State.ProvidersChanged += OnChanged;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged through the component's dispatcher, so the state's events
    /// can be raised outside the rendering context without breaking the render.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The tool names of the known data sources together with the current
    /// selection, without duplicates and in ordinal order.
    /// </summary>
    private IReadOnlyList<string> ToolNames
    {
        get
        {
            // Appending CurrentTool keeps a selected tool listed even when no source has it, and
            // OfType drops it when it is null; source tools B, A, B with current tool C give A, B,
            // C.
            var names = State.Sources.Select(s => s.Tool.ToString()).Append(State.CurrentTool).OfType<string>();
            return names.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// The providers in the order the state holds them, with an out-of-band value
    /// from a remembered selection still shown so the control never silently drops it.
    /// </summary>
    private IReadOnlyList<string> ProviderCodes
    {
        get
        {
            var codes = State.Providers.Select(p => p.Provider).ToList();
            // Unlike ToolNames, nothing is sorted here: the state's order is kept and a missing
            // current provider goes last, so providers x, y with current z give x, y, z.
            if (State.CurrentProvider is { } current && !codes.Contains(current))
            {
                codes.Add(current);
            }
            return codes;
        }
    }

    /// <summary>
    /// A null or empty value, as the value-less All option produces, is passed on as null, meaning
    /// no tool is selected.
    /// </summary>
    private void ChangeTool(ChangeEventArgs args) =>
        State.SelectTool(string.IsNullOrEmpty(args.Value?.ToString()) ? null : args.Value.ToString());

    private void ChangeProvider(ChangeEventArgs args) =>
        State.SelectProvider(string.IsNullOrEmpty(args.Value?.ToString()) ? null : args.Value.ToString());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tool list shows while a tool is selected, so it can still be cleared, or once the
        // state is loaded with at least two tools; with one tool and no selection nothing renders.
        // ToolNames is rebuilt on each read, here and in the loop.
        if (State.CurrentTool != null || (State.Loaded && ToolNames.Count > 1))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "selector tool-selector");

            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "for", "tool-select");
            builder.AddContent(4, L["ToolFilterLabel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n        ");

            builder.OpenElement(6, "select");
            builder.AddAttribute(7, "id", "tool-select");
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeTool));

            builder.OpenElement(9, "option");
            builder.AddAttribute(10, "value");
            // The All option is marked selected exactly when no tool is chosen.
            builder.AddAttribute(11, "selected", State.CurrentTool == null);
            builder.AddContent(12, L["DataSourceAll"].Value);
            builder.CloseElement();

            foreach (var tool in ToolNames)
            {
                builder.OpenElement(13, "option");
                builder.AddAttribute(14, "value", tool);
                builder.AddAttribute(15, "selected", tool == State.CurrentTool);
                // Option text is looked up under SourceTool_ followed by the tool name, for
                // example SourceTool_A.
                builder.AddContent(16, L["SourceTool_" + tool].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Same rule as for tools, but the count is taken from State.Providers, so a remembered
        // provider that ProviderCodes appends does not count toward the two needed choices.
        if (State.CurrentProvider != null || (State.Loaded && State.Providers.Count > 1))
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "selector provider-selector");

            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "for", "provider-select");
            builder.AddContent(21, L["ProviderFilterLabel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n        ");

            builder.OpenElement(23, "select");
            builder.AddAttribute(24, "id", "provider-select");
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeProvider));

            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value");
            builder.AddAttribute(28, "selected", State.CurrentProvider == null);
            builder.AddContent(29, L["ProviderAll"].Value);
            builder.CloseElement();

            foreach (var provider in ProviderCodes)
            {
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", provider);
                builder.AddAttribute(32, "selected", provider == State.CurrentProvider);
                // Provider codes are turned into display text by UsageLabels rather than by the
                // localizer.
                builder.AddContent(33, Labels.Provider(provider));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Removes both handlers added in OnInitialized, so the state's events stop triggering renders
    /// of this component once it is disposed.
    /// </summary>
    public void Dispose()
    {
        State.Changed -= OnChanged;
        State.ProvidersChanged -= OnChanged;
    }
}
