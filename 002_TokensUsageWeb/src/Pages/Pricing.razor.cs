/*
 * Fetches the pricing response from the API client and renders it as a page of per-provider cards,
 * followed by an optional reference-data card and a card of models seen without a price. The
 * fields `result`, `cts` and `generation` hold the shared load state: `LoadAsync` fills them on
 * first initialization and on each retry, and `Dispose` cancels whatever request is still pending.
 * `BuildRenderTree` passes `result` to `ApiStateView`, whose child content hands the response to
 * `RenderPricing`. From there, `ProvidersOf` chooses the sections, and each section gathers its
 * text from `NotesOf`, `EntryNotes` and `SafeSource`. Sequence numbers are fixed literals, so
 * repeated elements inside loops reuse the same number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

// Tabela de preços comparada — cada provedor em sua própria seção.
[Route("/precos")]
public class Pricing : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageLabels Labels { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;
    [Inject] private UsageApiClient Api { get; set; } = default!;

    /// <summary>
    /// The last response whose generation matched when it arrived; it is set to null while a load
    /// is in flight.
    /// </summary>
    private ApiResult<PricingResponse>? result;
    /// <summary>
    /// Cancels the request that is currently outstanding; it is replaced on every load and disposed
    /// with the component.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Counts loads so that a late response from an older request can be recognised and dropped.
    /// </summary>
    private int generation;

    /// <summary>
    /// Blazor re-renders once this task completes, which is how the loaded result reaches the
    /// screen on first visit.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Also serves as the retry callback; Blazor re-renders after an `EventCallback` handler
    /// finishes, so no explicit `StateHasChanged` is needed after the await.
    /// </summary>
    private async Task LoadAsync()
    {
        // Cancels and releases the previous request's source before creating a new one, so at most
        // one token is live at a time.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        // Takes a ticket for this load. For example, two retry clicks give tickets 1 and 2; when
        // request 1 returns, `mine` is 1 while `generation` is 2, so its result is discarded.
        var mine = ++generation;

        // Clears the old result and re-renders before awaiting, so the view draws without a result
        // while the request runs.
        result = null;
        StateHasChanged();

        var loaded = await Api.GetPricingAsync(cts.Token);
        if (mine == generation)
        {
            result = loaded;
        }
    }

    // Um recibo em memória pode ter sido gerado por um backend mais antigo, sem
    // `providers` — nesse caso exibe-se como se fosse o bloco Anthropic isolado,
    // pois era exatamente o que a API fazia antes deste contrato.
    private static IReadOnlyList<PricingProvider> ProvidersOf(PricingResponse p) =>
        p.Providers is { Count: > 0 }
            ? p.Providers
            : [new PricingProvider("anthropic", p.Version, p.CheckedOn, p.SourceUrl, p.Models, [], null)];

    /// <summary>
    /// Builds the general notes for one provider section, each text taken from the localizer, in a
    /// fixed order: tier, cache-write, peak, holidays, provider-specific.
    /// </summary>
    private List<string> NotesOf(PricingProvider provider)
    {
        var notes = new List<string>();

        // Scheduled entries are checked together with current ones, so a note can appear even when
        // only a future rate triggers it.
        var all = provider.Models.Concat(provider.Scheduled).ToList();

        // Any variant starting with "over-" adds the tier note once, however many models match;
        // the check is ordinal and case-sensitive.
        if (all.Any(m => m.Variant.StartsWith("over-", StringComparison.Ordinal)))
        {
            notes.Add(L["PricingTierNote"]);
        }

        // Adds the note once if even a single entry has `CacheWritePriced` set to false.
        if (all.Any(m => !m.CacheWritePriced))
        {
            notes.Add(L["PricingNoCacheWriteNote"]);
        }

        if (provider.Peak is { } peak)
        {
            // Each day is localized via a `Day_` key, and each UTC window becomes `From–To`. For
            // example, one window 13:00 to 19:00 gives "13:00–19:00", and several windows are
            // joined with ", ".
            var days = string.Join(", ", peak.Days.Select(d => L["Day_" + d].Value));
            var windows = string.Join(", ", peak.WindowsUtc.Select(w => $"{w.From}–{w.To}"));
            // The holidays note is only added together with the peak note, so providers without
            // peak info get neither.
            notes.Add(L["PricingPeakNote", days, windows].Value);
            notes.Add(L["PricingHolidaysNote"]);
        }

        // Looks up an optional per-provider text; a missing key is detected with
        // `ResourceNotFound` rather than showing the key name.
        var providerNote = L["ProviderNote_" + provider.Provider];
        if (!providerNote.ResourceNotFound)
        {
            notes.Add(providerNote.Value);
        }

        return notes;
    }

    /// <summary>
    /// Collects per-model notes from current and scheduled entries; blank notes are skipped, and
    /// `Distinct` drops repeated model and note pairs, so a model listed in both lists with the
    /// same note appears once.
    /// </summary>
    private static List<(string Model, string Note)> EntryNotes(PricingProvider provider) =>
        provider.Models.Concat(provider.Scheduled)
            .Where(m => !string.IsNullOrWhiteSpace(m.Note))
            .Select(m => (m.Model, m.Note!))
            .Distinct()
            .ToList();

    private static string? SafeSource(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri
            : null;

    /// <summary>
    /// Cancels the pending request when the page is removed; a load started afterwards would create
    /// a fresh source.
    /// </summary>
    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser title to the page title followed by the app name, separated by a middle
        // dot.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["PricingTitle"].Value);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        }));
        builder.CloseComponent();

        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["PricingTitle"].Value);
        builder.CloseElement();

        // `ApiStateView` receives the current result and a retry callback that reruns `LoadAsync`.
        builder.OpenComponent<ApiStateView<PricingResponse>>(9);
        builder.AddComponentParameter(10, "Result", result);
        builder.AddComponentParameter(11, "OnRetry", EventCallback.Factory.Create(this, () => LoadAsync()));
        // The child content is a template that takes the response and writes the page body through
        // `RenderPricing`.
        builder.AddAttribute(12, "ChildContent",
            (RenderFragment<PricingResponse>)(p => content => RenderPricing(content, p)));
        builder.CloseComponent();
    }

    private void RenderPricing(RenderTreeBuilder builder, PricingResponse p)
    {
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "eyebrow");
        builder.AddContent(15, L["PricingEyebrow"].Value);
        builder.CloseElement();

        // One section per provider in the order the response lists them, or just the single
        // fallback section.
        foreach (var provider in ProvidersOf(p))
        {
            RenderProvider(builder, p, provider);
        }

        // The reference card is rendered only when the response carries reference info.
        if (p.Reference is { } reference)
        {
            RenderReference(builder, reference);
        }

        // The unpriced card is always rendered, even when there are no unpriced models.
        RenderUnpriced(builder, p);
    }

    private void RenderProvider(RenderTreeBuilder builder, PricingResponse p, PricingProvider provider)
    {
        // The heading id is built from the provider key so that `aria-labelledby` points at this
        // section's own h2; distinct keys give distinct ids.
        var headingId = "h-rates-" + provider.Provider;
        var name = Labels.Provider(provider.Provider);
        var notes = NotesOf(provider);

        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "card pricing-provider");
        builder.AddAttribute(18, "aria-labelledby", headingId);

        builder.OpenElement(19, "h2");
        builder.AddAttribute(20, "id", headingId);
        builder.AddContent(21, name);
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "source-banner");
        builder.AddAttribute(25, "role", "group");
        builder.AddAttribute(26, "aria-label", L["PricingSource"].Value);
        builder.OpenElement(27, "p");
        // The checked date and version are formatted into the localized text; the source link is
        // appended inside the same paragraph.
        builder.AddContent(28, L["PricingChecked", Format.Date(provider.CheckedOn), provider.Version].Value);
        // An invalid or non-http source URL only removes the link, not the banner.
        var source = SafeSource(provider.SourceUrl);
        if (source != null)
        {
            builder.AddContent(29, " ");
            builder.OpenElement(31, "a");
            builder.AddAttribute(32, "href", source);
            builder.AddAttribute(33, "target", "_blank");
            builder.AddAttribute(34, "rel", "noopener noreferrer");
            builder.AddContent(35, L["PricingSourceLink"].Value);
            // Screen-reader-only text names the provider and warns that the link opens in a new
            // tab, because the visible link text is the same in every section.
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "sr-only");
            builder.AddContent(38, name);
            builder.AddContent(39, " ");
            builder.AddContent(40, L["OpensInNewTab"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "p");
        builder.AddAttribute(43, "class", "muted");
        builder.AddContent(44, L["PricingRatesNote"].Value);
        builder.CloseElement();

        // Without current models a muted message replaces the table; scheduled rates can still
        // follow below.
        if (provider.Models.Count == 0)
        {
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "muted");
            builder.AddContent(47, L["PricingNoCurrent"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<RateTable>(48);
            builder.AddComponentParameter(49, "Rates", provider.Models);
            builder.AddComponentParameter(50, "Label", L["PricingProviderRates", name].Value);
            // Current rates hide the valid-from column, while the scheduled table below shows it.
            builder.AddComponentParameter(51, "ShowValidFrom", false);
            builder.CloseComponent();
        }

        if (provider.Scheduled.Count > 0)
        {
            builder.OpenElement(52, "h3");
            builder.AddContent(53, L["PricingScheduledTitle"].Value);
            builder.CloseElement();
            builder.OpenElement(55, "p");
            builder.AddAttribute(56, "class", "muted");
            builder.AddContent(57, L["PricingScheduledNote"].Value);
            builder.CloseElement();
            builder.OpenComponent<RateTable>(59);
            builder.AddComponentParameter(60, "Rates", provider.Scheduled);
            builder.AddComponentParameter(61, "Label", L["PricingScheduledTitle"].Value + ": " + name);
            builder.AddComponentParameter(62, "ShowValidFrom", true);
            builder.CloseComponent();
        }

        // These rules come from top-level response fields rather than from the provider record, so
        // they are shown only under the provider key "anthropic".
        if (provider.Provider == "anthropic")
        {
            builder.OpenElement(63, "h3");
            builder.AddContent(64, L["PricingRulesTitle"].Value);
            builder.CloseElement();
            builder.OpenElement(66, "ul");
            builder.AddAttribute(67, "class", "rules");
            builder.OpenElement(68, "li");
            builder.AddContent(69, L["RuleGeoUs", Format.Multiplier(p.InferenceGeoUsMultiplier)].Value);
            builder.CloseElement();
            builder.OpenElement(71, "li");
            builder.AddContent(72, L["RuleWebSearch", Format.Usd(p.WebSearchPer1000Usd)].Value);
            builder.CloseElement();
            builder.OpenElement(74, "li");
            builder.AddContent(75, L["RuleFast"].Value);
            builder.CloseElement();
            builder.OpenElement(77, "li");
            builder.AddContent(78, L["RuleHaiku"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The notes were computed before the section was opened; the heading and list are omitted
        // when no note applies.
        if (notes.Count > 0)
        {
            builder.OpenElement(79, "h3");
            builder.AddContent(80, L["PricingNotesTitle"].Value);
            builder.CloseElement();
            builder.OpenElement(82, "ul");
            builder.AddAttribute(83, "class", "rules");
            foreach (var note in notes)
            {
                builder.OpenElement(84, "li");
                builder.AddContent(85, note);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        var entryNotes = EntryNotes(provider);
        if (entryNotes.Count > 0)
        {
            builder.OpenElement(86, "h3");
            builder.AddContent(87, L["PricingEntryNotes"].Value);
            builder.CloseElement();
            builder.OpenElement(89, "ul");
            builder.AddAttribute(90, "class", "rules");
            foreach (var (model, note) in entryNotes)
            {
                builder.OpenElement(91, "li");
                // Entry notes are marked as pt-BR, so assistive technology reads them in that
                // language whatever the UI culture is.
                builder.AddAttribute(92, "lang", "pt-BR");
                builder.OpenElement(93, "strong");
                // The model id is shown through `Labels.Model`, while the note text is shown as it
                // came from the response.
                builder.AddContent(94, Labels.Model(model));
                builder.CloseElement();
                builder.AddContent(95, ": ");
                builder.AddContent(96, note);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the card describing the reference dataset: name, short commit hash, snapshot date,
    /// license, model count, and an optional link.
    /// </summary>
    private void RenderReference(RenderTreeBuilder builder, PricingReferenceInfo reference)
    {
        builder.OpenElement(97, "section");
        builder.AddAttribute(98, "class", "card pricing-reference");
        builder.AddAttribute(99, "aria-labelledby", "h-reference");

        builder.OpenElement(100, "h2");
        builder.AddAttribute(101, "id", "h-reference");
        builder.AddContent(102, L["PricingReferenceTitle"].Value);
        builder.CloseElement();

        builder.OpenElement(104, "p");
        builder.AddAttribute(105, "class", "muted");
        builder.AddContent(106, L["PricingReferenceNote"].Value);
        builder.CloseElement();

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "source-banner");
        builder.AddAttribute(110, "role", "group");
        builder.AddAttribute(111, "aria-label", L["PricingSource"].Value);
        builder.OpenElement(112, "p");
        // Keeps at most seven characters of the hash; a shorter string, such as one of length 5,
        // is used whole, and an empty one stays empty.
        var shortSha = reference.Sha.Substring(0, Math.Min(7, reference.Sha.Length));
        builder.AddContent(113, L["PricingReferenceSource",
            reference.Name,
            shortSha,
            Format.Date(reference.SnapshotDate),
            reference.License,
            Format.Int(reference.ModelCount)].Value);
        // As in the provider banner, the link appears only for http or https URLs.
        var source = SafeSource(reference.SourceUrl);
        if (source != null)
        {
            builder.AddContent(114, " ");
            builder.OpenElement(116, "a");
            builder.AddAttribute(117, "href", source);
            builder.AddAttribute(118, "target", "_blank");
            builder.AddAttribute(119, "rel", "noopener noreferrer");
            builder.AddContent(120, L["PricingReferenceLink"].Value);
            builder.OpenElement(121, "span");
            builder.AddAttribute(122, "class", "sr-only");
            builder.AddContent(123, L["OpensInNewTab"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderUnpriced(RenderTreeBuilder builder, PricingResponse p)
    {
        builder.OpenElement(124, "section");
        builder.AddAttribute(125, "class", "card");
        builder.AddAttribute(126, "aria-labelledby", "h-unpriced");

        builder.OpenElement(127, "h2");
        builder.AddAttribute(128, "id", "h-unpriced");
        builder.AddContent(129, L["UnpricedModelsTitle"].Value);
        builder.CloseElement();

        // An empty list still shows the card with a "none" message, so the section is never blank.
        if (p.UnpricedModels.Count == 0)
        {
            builder.OpenElement(130, "p");
            builder.AddAttribute(131, "class", "muted");
            builder.AddContent(132, L["UnpricedModelsNone"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(133, "p");
            builder.AddAttribute(134, "class", "muted");
            builder.AddContent(135, L["UnpricedModelsNote"].Value);
            builder.CloseElement();
            // The table is wrapped in a labelled scroll region, and its content is supplied as a
            // fragment that calls `RenderUnpricedTable`.
            builder.OpenComponent<ScrollRegion>(137);
            builder.AddComponentParameter(138, "Label", L["UnpricedModelsTitle"].Value);
            builder.AddAttribute(139, "ChildContent",
                (RenderFragment)(table => RenderUnpricedTable(table, p.UnpricedModels)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Writes a table with one row per unpriced model; the model id is the row header, and the
    /// caption is visually hidden but named for screen readers.
    /// </summary>
    private void RenderUnpricedTable(RenderTreeBuilder builder, IEnumerable<UnpricedModel> models)
    {
        builder.OpenElement(140, "table");

        builder.OpenElement(141, "caption");
        builder.AddAttribute(142, "class", "sr-only");
        builder.AddContent(143, L["UnpricedModelsTitle"].Value);
        builder.CloseElement();

        builder.OpenElement(145, "thead");
        builder.OpenElement(146, "tr");
        builder.OpenElement(147, "th");
        builder.AddAttribute(148, "scope", "col");
        builder.AddContent(149, L["ColumnModel"].Value);
        builder.CloseElement();
        builder.OpenElement(151, "th");
        builder.AddAttribute(152, "scope", "col");
        builder.AddContent(153, L["ColumnProvider"].Value);
        builder.CloseElement();
        builder.OpenElement(155, "th");
        builder.AddAttribute(156, "scope", "col");
        // The numeric column carries the `num` class on both its header and its cells so they
        // align the same way.
        builder.AddAttribute(157, "class", "num");
        builder.AddContent(158, L["ColumnRequests"].Value);
        builder.CloseElement();
        builder.OpenElement(160, "th");
        builder.AddAttribute(161, "scope", "col");
        builder.AddContent(162, L["ColumnLastSeen"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(164, "tbody");
        foreach (var model in models)
        {
            builder.OpenElement(165, "tr");
            builder.OpenElement(166, "th");
            builder.AddAttribute(167, "scope", "row");
            builder.AddContent(168, model.Model);
            builder.CloseElement();
            builder.OpenElement(170, "td");
            // A model with no provider shows an em dash instead of a localized provider label.
            builder.AddContent(171, string.IsNullOrEmpty(model.Provider) ? "—" : Labels.Provider(model.Provider));
            builder.CloseElement();
            builder.OpenElement(173, "td");
            builder.AddAttribute(174, "class", "num");
            builder.AddContent(175, Format.Int(model.Requests));
            builder.CloseElement();
            builder.OpenElement(177, "td");
            // Last-seen time goes through `Format.DateTime`, and request counts go through
            // `Format.Int`, so numbers and dates follow the formatter's culture.
            builder.AddContent(178, Format.DateTime(model.LastSeenAt));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
