/*
 * Fetches the current limits at initialization and renders a card with a five-hour column and a
 * weekly column for each account. LoadAsync owns the fetch: it cancels any earlier request, bumps
 * a generation counter and stores the response only if no newer load has started meanwhile. The
 * same method is also the retry callback. The response is handed to ApiStateView, whose child
 * content lays out the accounts. For each account, FiveHour and Week pick an official or an
 * estimated column and delegate the markup to OfficialMini or EstimateMini.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Globalization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Cartão-resumo "Limites agora": colunas mini por conta [janela 5 h] + [semana],
/// com as MESMAS fontes e regras da página de detalhe (/limites). Mini-leitura: sem
/// blocos históricos, sem tabela de projetos, sem janelas antigas. Falha aqui NÃO
/// derruba o resumo: o cartão tem estado de carregamento/erro só seu.
/// </summary>
public class LimitsSummaryCard : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;
    [Inject] private UsageApiClient Api { get; set; } = default!;

    /// <summary>
    /// Set to null at the start of every load and replaced only by the newest fetch.
    /// </summary>
    private ApiResult<LimitsResponse>? result;
    private CancellationTokenSource? cts;
    /// <summary>
    /// Incremented by each LoadAsync; after the await, a fetch compares its captured value with
    /// this field to tell whether it is still the latest.
    /// </summary>
    private int generation;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // The previous token is cancelled and disposed before a new one is made, so a retry during
        // a pending request abandons the older call.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        var mine = ++generation;
        result = null;
        StateHasChanged(); // spinner durante a (re)carga

        var fetched = await Api.GetLimitsAsync(cts.Token);
        // Example: a first load captures 1 and a retry captures 2. When the first fetch returns, 1
        // differs from 2 and its response is dropped, so an older answer cannot overwrite a newer
        // one.
        if (mine != generation) return; // recarga concorrente venceu
        result = fetched;
    }

    /// <summary>Mini da janela de 5 h — mesma precedência do cartão de detalhe.</summary>
    private RenderFragment FiveHour(AccountLimits account)
    {
        var name = L["LimitsMiniFiveHour"].Value;
        // Precedence: an official five-hour window wins, then a metered block estimate showing its
        // cost and remaining time, and otherwise a plain text shown without a badge.
        if (account.Official?.FiveHour is { } official)
        {
            return OfficialMini("five-hour", name, account.Label, official);
        }
        if (account.Block is { } block)
        {
            return EstimateMini("five-hour", name,
                L["LimitsMiniEstimateBlock", Format.Usd(block.Totals.CostUsd), Duration(block.RemainingMinutes)].Value);
        }
        // HasFiveHourLimit has three states: true (with no block) picks the no-block text, false
        // picks the no-limit text, and null picks the unknown-plan text.
        var value = account.HasFiveHourLimit switch
        {
            true => L["LimitsNoBlock"].Value,
            false => L["LimitsMiniNoLimit"].Value,
            _ => L["LimitsMiniUnknownPlan"].Value
        };
        return EstimateMini("five-hour", name, value, withBadge: false);
    }

    /// <summary>Mini da janela semanal — mesma precedência do cartão de detalhe.</summary>
    private RenderFragment Week(AccountLimits account)
    {
        var name = L["LimitsMiniWeek"].Value;
        if (account.Official?.SevenDay is { } official)
        {
            return OfficialMini("seven-day", name, account.Label, official);
        }
        // Without an official seven-day window, the week column always falls back to the
        // all-models metered totals, so it never uses the plain-text variant.
        var metered = account.Week.AllModels;
        return EstimateMini("seven-day", name, L["LimitsMiniEstimateWeek",
            Format.Usd(metered.Totals.CostUsd), L["LimitsPerDay", Format.Usd(metered.DailyCostUsd)]].Value);
    }

    /// <summary>Valor oficial percentual + reset opcional (reuso da chave do cartão).</summary>
    private string OfficialValue(OfficialWindow window)
    {
        // UsedPercentage is on a 0–100 scale, while Format.Percent is given a fraction: 42.5
        // becomes 0.425m.
        var used = Format.Percent((decimal)window.UsedPercentage / 100m);
        return window.ResetsAt is { } reset
            ? L["LimitsMiniOfficialUntil", used, Format.DateTime(reset)].Value
            : used;
    }

    /// <summary>Renderiza uma mini-coluna oficial: percentual dom + barra nativa.</summary>
    private RenderFragment OfficialMini(string key, string name, string accountLabel, OfficialWindow window) => __builder2 =>
    {
        // Sequence numbers 37–73 in the two fragments don't overlap the card's 0–36. Keep each one
        // fixed to its call site, since the renderer diffs frames by sequence.
        __builder2.OpenElement(37, "div");
        __builder2.AddAttribute(38, "class", "limits-mini");
        __builder2.AddAttribute(39, "data-mini", key);
        __builder2.AddAttribute(40, "data-mini-kind", "official");
        __builder2.OpenElement(41, "p");
        __builder2.AddAttribute(42, "class", "limits-mini-top");
        __builder2.OpenElement(43, "span");
        __builder2.AddContent(44, name);
        __builder2.AddContent(45, " ");
        __builder2.OpenElement(46, "span");
        __builder2.AddAttribute(47, "class", "limits-badge limits-badge-official");
        __builder2.AddContent(48, L["LimitsBadgeOfficial"]);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(49, "\r\n                "); // separador entre span e valor
        __builder2.OpenElement(50, "strong");
        __builder2.AddAttribute(51, "class", "limits-mini-value");
        __builder2.AddContent(52, OfficialValue(window));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(53, "\r\n            "); // separador entre divs
        __builder2.OpenElement(54, "progress");
        __builder2.AddAttribute(55, "class", "limits-progress");
        __builder2.AddAttribute(56, "max", "100");
        // The invariant culture keeps a decimal comma from the UI culture out of the attribute:
        // 42.5 renders as "42.5" and 42 as "42".
        __builder2.AddAttribute(57, "value", window.UsedPercentage.ToString("0.##", CultureInfo.InvariantCulture));
        __builder2.AddAttribute(58, "aria-label", L["LimitsMiniMeterLabel", accountLabel, name].Value);
        __builder2.CloseElement();
        __builder2.CloseElement();
    };

    /// <summary>Renderiza uma mini-coluna estimativa: valor e badge na mesma linha.</summary>
    private RenderFragment EstimateMini(string key, string name, string value, bool withBadge = true) => __builder2 =>
    {
        __builder2.OpenElement(59, "div");
        __builder2.AddAttribute(60, "class", "limits-mini");
        __builder2.AddAttribute(61, "data-mini", key);
        __builder2.AddAttribute(62, "data-mini-kind", "estimate");
        __builder2.OpenElement(63, "p");
        __builder2.AddAttribute(64, "class", "limits-mini-top");
        __builder2.OpenElement(65, "span");
        __builder2.AddContent(66, name);
        // withBadge is false only for the plain-text five-hour case, where there is no estimate to
        // label.
        if (withBadge)
        {
            __builder2.OpenElement(67, "span");
            __builder2.AddAttribute(68, "class", "limits-badge limits-badge-estimate");
            __builder2.AddContent(69, L["LimitsBadgeEstimate"]);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.AddMarkupContent(70, "\r\n                "); // separador entre span e strong
        __builder2.OpenElement(71, "strong");
        __builder2.AddAttribute(72, "class", "limits-mini-value");
        __builder2.AddContent(73, value);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Cabeçalho: título + link discreto "Ver detalhes" (sempre disponível).
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card limits-now");
        __builder.AddAttribute(2, "aria-labelledby", "h-limits-now");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "limits-now-head");
        __builder.OpenElement(5, "h2");
        __builder.AddAttribute(6, "id", "h-limits-now");
        __builder.AddContent(7, L["LimitsNowTitle"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n        "); // separador entre h2 e a
        __builder.OpenElement(9, "a");
        __builder.AddAttribute(10, "href", "limites");
        __builder.AddAttribute(11, "data-limits-see-details");
        __builder.AddContent(12, L["LimitsSeeDetails"]);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(13, "\r\n\r\n    "); // separador entre cabeçalho e conteúdo

        // result is null from the start of each load until the fetch returns. HeadingLevel 3 sits
        // one level below the card's h2, and OnRetry re-runs LoadAsync.
        __builder.OpenComponent<ApiStateView<LimitsResponse>>(14);
        __builder.AddComponentParameter(15, "Result", result);
        __builder.AddComponentParameter(16, "HeadingLevel", 3);
        __builder.AddComponentParameter(17, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
        __builder.AddAttribute(18, "ChildContent", (RenderFragment<LimitsResponse>)(context => __builder2 =>
        {
            // An empty account list yields a single muted message instead of account blocks.
            if (context.Accounts.Count == 0)
            {
                __builder2.OpenElement(19, "p");
                __builder2.AddAttribute(20, "class", "muted");
                __builder2.AddAttribute(21, "data-limits-empty");
                __builder2.AddContent(22, L["LimitsNone"]);
                __builder2.CloseElement();
                return;
            }

            // Sequence numbers repeat for every account; with no key set, the renderer matches
            // account blocks by their position.
            foreach (var account in context.Accounts)
            {
                __builder2.OpenElement(23, "div");
                __builder2.AddAttribute(24, "class", "limits-now-account");
                __builder2.AddAttribute(25, "data-account-id", account.AccountId);
                __builder2.OpenElement(26, "h3");
                __builder2.AddContent(27, account.Label);
                __builder2.AddContent(28, " ");
                __builder2.OpenElement(29, "span");
                __builder2.AddAttribute(30, "class", "limits-plan");
                __builder2.AddMarkupContent(31, "· ");
                __builder2.AddContent(32, L["AccountPlan_" + account.Plan]);
                __builder2.CloseElement();
                __builder2.CloseElement(); // h3
                __builder2.AddMarkupContent(33, "\r\n                    "); // separador entre h3 e minis
                __builder2.AddContent(34, FiveHour(account));              // mini 5 h primeiro
                __builder2.AddMarkupContent(35, "\r\n                    "); // separador entre minis
                __builder2.AddContent(36, Week(account));                  // mini semana depois
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();

        __builder.CloseElement();
    }

    /// <summary>
    /// Whole hours come from integer division. 135 minutes gives 2 and 15 for the hours-and-minutes
    /// text, while 45 gives 0 hours and falls to the minutes-only text with 45.
    /// </summary>
    private string Duration(int minutes) =>
        minutes / 60 != 0 ? L["LimitsDurationHoursMinutes", minutes / 60, minutes % 60].Value
        : L["LimitsDurationMinutes", minutes % 60].Value;

    /// <summary>
    /// Cancels any pending fetch; no event subscription exists here to undo.
    /// </summary>
    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
    }
}
