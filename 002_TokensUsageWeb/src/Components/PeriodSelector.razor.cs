/*
 * Renders a row of preset period buttons and a toggle that reveals a custom date-range form, and
 * turns each choice into a change of the `period`, `from` and `to` query parameters by client-side
 * navigation. The owning page reads those parameters and passes back a new `Value`.
 * `OnParametersSet` then resyncs the local UI state, but only when that `Value` differs from the
 * last one seen. Between renders, `customOpen`, `fromText`, `toText` and `errorKey` hold the panel
 * state. `errorKey` is a localizer key set by `PeriodRange.Validate` and cleared by a new `Value`,
 * a preset pick or a toggle.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Seletor de período inline: quatro
/// predefinições + <c>Personalizado…</c> com revelação progressiva.
/// Lista curta de botões &ldquo;segurados&rdquo; (<c>aria-pressed</c>), sem
/// rádio, listbox nem combobox. As predefinições <b>navegam</b>
/// (aplicação imediata, um histórico por escolha); o
/// personalizado navega apenas em <c>Apply</c>.
/// </summary>
public class PeriodSelector : ComponentBase
{
    /// <summary>Período corrente; a página dona lê os parâmetros após cada navegação.</summary>
    [Parameter, EditorRequired]
    public PeriodRange Value { get; set; } = PeriodRange.Default;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Starts at `PeriodRange.Default`, so a first `Value` equal to it is skipped by the guard and
    /// the panel starts closed with empty fields.
    /// </summary>
    private PeriodRange lastValue = PeriodRange.Default;
    private bool customOpen;
    /// <summary>
    /// Raw text from the date inputs; neither `PickPreset` nor `ToggleCustom` clears it, so
    /// reopening the panel shows the last typed range.
    /// </summary>
    private string? fromText;
    private string? toText;
    /// <summary>
    /// Localizer key of the current validation error, or null when there is none; it also switches
    /// the ARIA error attributes and the alert paragraph.
    /// </summary>
    private string? errorKey;

    // Fluxo natural: Hoje, Semana, Mês, Tudo; personalizado depois.
    private static readonly PeriodPreset[] Presets =
    [
        PeriodPreset.Today,
        PeriodPreset.Last7Days,
        PeriodPreset.MonthToDate,
        PeriodPreset.All,
    ];

    /// <summary>
    /// Runs whenever the parent re-renders; the equality guard keeps an unchanged `Value` from
    /// overwriting what the user is typing or closing an open panel.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Um `Value` novo devolve o espelho ao estado do período:
        // personalizado aberto pré-preenchido (inclui F5 com intervalo),
        // fechado nas predefinições.
        if (Equals(lastValue, Value))
            return;

        lastValue = Value;
        customOpen = Value.IsCustom;
        if (Value.IsCustom)
        {
            fromText = Value.From;
            toText = Value.To;
        }
        // A new period discards any error shown for the previous input.
        errorKey = null;
    }

    /// <summary>
    /// The key comes from the enum name, e.g. `Today` looks up `Period_Today`.
    /// </summary>
    private string PresetLabel(PeriodPreset preset)
        => L[$"Period_{preset}"];

    // ── interações ──────────────────────────────────────────────────────────

    private void PickPreset(PeriodPreset preset)
    {
        // Escolher uma predefinição fecha o personalizado sem navegar a
        // personalização.
        customOpen = false;
        errorKey = null;

        // Navegação com um único parâmetro: `from` e `to` são limpos;
        // um histórico por escolha.
        Navigate(period: preset.ToString(), from: null, to: null);
    }

    /// <summary>
    /// Only opens or closes the panel; no navigation happens, so `Value` stays as it was.
    /// </summary>
    private void ToggleCustom()
    {
        customOpen = !customOpen;
        errorKey = null;
    }

    private void Apply()
    {
        // The parsed dates are discarded; navigation below carries the raw text that passed
        // validation.
        errorKey = PeriodRange.Validate(fromText, toText, out _, out _);
        if (errorKey is not null)
        {
            // Mantém o painel aberto e os campos intactos.
            return;
        }

        Navigate(period: null, from: fromText, to: toText);
    }

    private void Navigate(string? period, string? from, string? to)
    {
        // All three keys are always sent so that the null ones are removed from the current
        // address, while unrelated query parameters stay in place.
        var parameters = new Dictionary<string, object?>
        {
            ["period"] = period,
            ["from"] = from,
            ["to"] = to,
        };

        // `forceLoad: false` — navegação client-side dentro do WASM;
        // `replace: false` — um histórico por escolha.
        Navigation.NavigateTo(Navigation.GetUriWithQueryParameters(parameters), forceLoad: false);
    }

    // ── marcação ────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "period-selector");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "seg");
        builder.AddAttribute(4, "role", "group");
        builder.AddAttribute(5, "aria-label", L["Period"].Value);
        // Sequence numbers are fixed per call site, so every preset button reuses 6–10 and the
        // diff matches them by position.
        foreach (var preset in Presets)
        {
            // While the custom panel is open, no preset shows as pressed, even if `Value` is still
            // that preset.
            var pressed = Value.Preset == preset && !customOpen;
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "aria-pressed", pressed ? "true" : "false");
            // Each foreach iteration has its own `preset` variable, so every button's callback
            // picks its own preset.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickPreset(preset)));
            builder.AddContent(10, PresetLabel(preset));
            builder.CloseElement();
        }
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "aria-pressed", customOpen ? "true" : "false");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCustom));
        builder.AddContent(15, L["PeriodCustom"].Value);
        builder.CloseElement();
        builder.CloseElement();

        if (customOpen)
        {
            // A null value makes Blazor omit the attribute; both inputs are flagged together
            // because validation judges the pair.
            var invalid = errorKey is null ? null : "true";
            var describedBy = errorKey is null ? null : "period-error";

            builder.OpenElement(16, "form");
            builder.AddAttribute(17, "id", "period-custom");
            builder.AddAttribute(18, "class", "period-custom");
            builder.AddAttribute(19, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Apply));
            // Stops the browser's native form submission, so only `Apply` runs and the page is not
            // reloaded.
            builder.AddEventPreventDefaultAttribute(20, "onsubmit", true);

            builder.OpenElement(21, "label");
            builder.OpenElement(22, "span");
            builder.AddContent(23, L["PeriodFrom"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(24, " ");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "id", "period-from");
            builder.AddAttribute(27, "type", "date");
            // One-way binding: the input shows `fromText`, and the `onchange` handler below writes
            // edits back without re-validating.
            builder.AddAttribute(28, "value", fromText);
            builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                fromText = e.Value?.ToString();
            }));
            builder.AddAttribute(30, "aria-invalid", invalid);
            builder.AddAttribute(31, "aria-describedby", describedBy);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, " ");

            builder.OpenElement(33, "label");
            builder.OpenElement(34, "span");
            builder.AddContent(35, L["PeriodTo"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(36, " ");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "id", "period-to");
            builder.AddAttribute(39, "type", "date");
            builder.AddAttribute(40, "value", toText);
            builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                toText = e.Value?.ToString();
            }));
            builder.AddAttribute(42, "aria-invalid", invalid);
            builder.AddAttribute(43, "aria-describedby", describedBy);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, " ");

            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "submit");
            builder.AddAttribute(47, "class", "btn");
            builder.AddContent(48, L["PeriodApply"].Value);
            builder.CloseElement();

            // The paragraph exists only while there is an error, matching the `aria-describedby`
            // target set on both inputs.
            if (errorKey is not null)
            {
                builder.OpenElement(49, "p");
                builder.AddAttribute(50, "id", "period-error");
                builder.AddAttribute(51, "class", "field-error");
                builder.AddAttribute(52, "role", "alert");
                // The extra argument PeriodRange.MaxDays is passed to the localizer as a format argument
                // for the error text.
                builder.AddContent(53, L[errorKey, PeriodRange.MaxDays].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
