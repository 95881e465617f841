using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Nota de preços: data de verificação e versão da tabela de
/// preços com link para &ldquo;precos&rdquo;, ou — em falha — nota de
/// indisponibilidade. Buscada no mount, em background.
/// </summary>
public class PricingNote : ComponentBase, IDisposable
{
    /// <summary>Cartão do dashboard omite o link redundante ao apontado &ldquo;precos&rdquo;.</summary>
    [Parameter]
    public bool ShowLink { get; set; } = true;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;
    [Inject] private PricingInfo Pricing { get; set; } = default!;

    /// <summary>
    /// One source per component instance; Dispose cancels it so a fetch still running after unmount
    /// ends without touching the component.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    private ApiResult<PricingResponse>? pricing;

    protected override async Task OnInitializedAsync()
    {
        // Fetch in the background: the note appears once the feed answers.
        try
        {
            // Until this completes, pricing stays null and neither branch below renders, so only
            // the local-only note shows.
            pricing = await Pricing.GetAsync(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Página desmontada antes do feed responder — cancelado limpo.
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "pricing-note");

        // IsOk true shows the checked date and version; any other non-null result means the fetch
        // answered with a failure and shows the unavailable note.
        if (pricing is { IsOk: true })
        {
            builder.OpenElement(2, "p");
            builder.AddContent(3, L["PricingNote", Format.Date(pricing.Value.CheckedOn), pricing.Value.Version].Value);
            if (ShowLink)
            {
                // A space between the sentence and the link, otherwise they run together.
                builder.AddContent(4, " ");
                builder.OpenElement(5, "a");
                builder.AddAttribute(6, "href", "precos");
                builder.AddContent(7, L["SeePricing"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (pricing is not null)
        {
            builder.OpenElement(8, "p");
            builder.AddContent(9, L["PricingNoteUnavailable"].Value);
            if (ShowLink)
            {
                builder.AddContent(10, " ");
                builder.OpenElement(11, "a");
                builder.AddAttribute(12, "href", "precos");
                builder.AddContent(13, L["SeePricing"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Rendered in every state, including while pricing is still loading.
        builder.OpenElement(14, "p");
        builder.AddContent(15, L["LocalOnlyNote"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    public void Dispose()
    {
        // Cancel comes before Dispose; reversing them would make Cancel throw
        // ObjectDisposedException.
        cts.Cancel();
        cts.Dispose();
    }
}
