using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// The headline panel: one cost figure for a period chosen with a four-way tab (Today / last 7
/// days / month to date / custom), plus what share of that figure each data tool is behind.
///
/// The period is picked here, independently of the page's date range: the other figures stay on
/// the range the user asked for, while this panel always reads as "now". Only the custom tab
/// borrows the shared <see cref="PeriodRange"/> rules.
/// </summary>
public class PeriodHighlightCard : ComponentBase, IDisposable
{
    /// <summary>What the headline figure reads as the spend of.</summary>
    private enum HighlightMode
    {
        Today,
        Last7Days,
        MonthToDate,
        Custom,
    }

    /// <summary>Drawn in this order.</summary>
    private static readonly HighlightMode[] Tabs =
        [HighlightMode.Today, HighlightMode.Last7Days, HighlightMode.MonthToDate, HighlightMode.Custom];

    [Parameter, EditorRequired] public SummaryResponse Summary { get; set; } = null!;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageFormat Format { get; set; } = default!;
    [Inject] private DataSourceState DataSources { get; set; } = default!;
    [Inject] private UsageApiClient Api { get; set; } = default!;

    /// <summary>
    /// Month to date is the tab shown first.
    /// </summary>
    private HighlightMode mode = HighlightMode.MonthToDate;

    /// <summary>The summary the figures were last loaded for, or <see langword="null"/>.</summary>
    private SummaryResponse? loadedFor;

    /// <summary>Per-tool cards; empty while the split is loading or turned out all-zero.</summary>
    private IReadOnlyList<ToolHighlightCard> cards = [];

    private bool toolsLoading;
    private bool toolsFailed;

    /// <summary>
    /// Tools whose figure could not be fetched although others loaded. They must not take their
    /// share with them: the headline must not quietly describe only the tools that answered.
    /// Empty when all failed (that is <see cref="toolsFailed"/>) or when none failed.
    /// </summary>
    private IReadOnlyList<DataSourceTool> failedTools = [];

    private UsageTotals? customTotals;
    private bool customLoading;

    private string? fromText;
    private string? toText;
    private string? errorText;

    /// <summary>The range the custom figure was fetched for, so retrying reuses the exact attempt.</summary>
    private PeriodRange? customRange;

    private CancellationTokenSource? cts;
    private int generation;

    /// <summary>The totals backing the visible figure, or <see langword="null"/> while unknown.</summary>
    private UsageTotals? Totals => mode switch
    {
        HighlightMode.Today => Summary.TodayTotals,
        HighlightMode.Last7Days => Summary.Last7Days,
        HighlightMode.MonthToDate => Summary.MonthToDate,
        _ => customTotals,
    };

    protected override Task OnParametersSetAsync()
    {
        // Compare the object, never a count: a refresh reloads the summary with the same number of
        // days and still carries new totals. An unchanged summary must not refetch (and must not
        // cancel a request the user has already settled).
        if (ReferenceEquals(loadedFor, Summary))
        {
            return Task.CompletedTask;
        }

        // Record the summary before starting a load, so a re-render with the same object returns
        // early above.
        loadedFor = Summary;

        // If the Custom tab has never been applied, there is no range to fetch. The panel waits
        // for the user's dates.
        return mode == HighlightMode.Custom
            ? customRange is null ? Task.CompletedTask : LoadCustomAsync(customRange)
            : LoadToolsAsync(CurrentRange());
    }

    /// <summary>The range the three presets denote. Custom borrows the panel's own range.</summary>
    private PeriodRange CurrentRange() => mode switch
    {
        HighlightMode.Today => PeriodRange.Of(PeriodPreset.Today),
        HighlightMode.Last7Days => PeriodRange.Of(PeriodPreset.Last7Days),
        HighlightMode.MonthToDate => PeriodRange.Of(PeriodPreset.MonthToDate),
        _ => customRange ?? PeriodRange.Default,
    };

    /// <summary>Picks a tab and shows its figure. Picking the already-shown tab does nothing.</summary>
    private async Task PickAsync(HighlightMode next)
    {
        if (next == mode)
        {
            return;
        }

        mode = next;
        errorText = null;
        // Clear any custom loading indicator when switching tabs, so a preset tab never shows the
        // custom spinner.
        customLoading = false;

        if (next == HighlightMode.Custom)
        {
            if (customRange is not null)
            {
                await LoadCustomAsync(customRange);
            }
            else
            {
                // Cancel a figure loading for a preset the user has left, or its late result could
                // land and fill the chosen range in place of the dates they typed.
                Restart();
                // Without this, totals from an earlier custom range could reappear under the
                // Custom tab before any dates are applied.
                customTotals = null;
                ResetTools();
            }

            return;
        }

        await LoadToolsAsync(CurrentRange());
    }

    /// <summary>Validates the two dates and loads the chosen period.</summary>
    private async Task ApplyCustomAsync()
    {
        var problem = PeriodRange.Validate(fromText, toText, out _, out _);

        if (problem is not null)
        {
            // An invalid range shows its error and keeps the previous figure and range untouched.
            errorText = L[problem, PeriodRange.MaxDays].Value;
            return;
        }

        errorText = null;
        // No preset: the range is exactly the two typed dates, which have just passed validation.
        await LoadCustomAsync(new PeriodRange(preset: null, fromText, toText));
    }

    /// <summary>Files the chosen period and fetches its cost and its per-tool split.</summary>
    private async Task LoadCustomAsync(PeriodRange range)
    {
        // Restart comes before anything else so that any earlier load is cancelled and its
        // generation check fails. The cancelled load then cannot overwrite the fields set below
        // once it resumes.
        var mine = Restart();
        customRange = range;
        customTotals = null;
        customLoading = true;
        ResetTools();
        StateHasChanged();

        // The token is read after Restart, so it belongs to this load's source. A later Restart
        // cancels it.
        var overall = await Api.GetBreakdownAsync(BreakdownDimension.Tool, range, cts!.Token);
        // A newer pick, apply or parameter change has taken the panel while this call was awaited.
        // Drop this result and leave that load's state alone.
        if (mine != generation)
        {
            return;
        }

        customLoading = false;

        if (overall.Value is null)
        {
            // A BadRequest with a detail message shows the server's own explanation of the range.
            // Every other failure gets the generic message.
            errorText = overall.Status == ApiStatus.BadRequest && !string.IsNullOrWhiteSpace(overall.ProblemDetail)
                ? overall.ProblemDetail
                : L["HighlightCustomFailed"].Value;

            return;
        }

        // Set before the per-tool split starts, so the headline shows while the tools are still
        // loading.
        customTotals = overall.Value.Totals;

        // The breakdown carries the denominator, so the per-tool call need not wait for it.
        await LoadToolsAsync(range, overall.Value.Totals.CostUsd, continuing: mine);
    }

    /// <summary>
    /// Fetches the figure once per known tool and renders what came back. While <paramref name="continuing"/>
    /// is set this is the same generation as the calling load, not a newer one.
    /// </summary>
    private async Task LoadToolsAsync(PeriodRange range, decimal? totalCostUsd = null, int? continuing = null)
    {
        // When continuing from LoadCustomAsync, this reuses that generation and does not call
        // Restart. Calling Restart here would cancel the custom load's own token and bump the
        // generation it is about to check.
        var mine = continuing ?? Restart();
        toolsLoading = true;
        toolsFailed = false;
        failedTools = [];
        StateHasChanged();

        var tools = ToolHighlight.ToolsToQuery(DataSources.CurrentTool);
        // The token is captured once, before any await. Every per-tool call then shares the
        // cancellation of this generation even if cts is replaced later.
        var token = cts!.Token;

        // Every tool at once, never one at a time: waiting on each would make this card stop
        // showing its total until all of them came back.
        var calls = tools
            .Select(async tool => (tool, result: await Api.GetBreakdownForToolAsync(tool, range, token)))
            .ToArray();

        var results = await Task.WhenAll(calls);

        // Same stale check as the custom load. Results that arrive after the user moved on are
        // discarded, not rendered.
        if (mine != generation)
        {
            return;
        }

        toolsLoading = false;
        // Failure means a null Value, not an exception. Only tools that answered with no value are
        // listed here.
        failedTools = results.Where(r => r.result.Value is null).Select(r => r.tool).ToList();

        // With no tools to query, both counts are zero and this branch is taken as well. An empty
        // tool list therefore shows the failure message, not an empty split.
        if (failedTools.Count == results.Length)
        {
            // Not "no AI usage": every tool could have spent heavily and the card would still have
            // said it had spent nothing.
            toolsFailed = true;
            failedTools = [];
            cards = [];

            return;
        }

        // Custom loads pass the breakdown's total in. Presets fall back to the summary's totals
        // for the current mode, and to 0 when those are unknown.
        var total = totalCostUsd ?? Totals?.CostUsd ?? 0m;

        // The successful tools only: a failed one would otherwise carry a zero card that reads as
        // usage, and shift every other tool's share as well as the panel total.
        cards = ToolHighlight.Build(
            results.Where(r => r.result.Value is not null).Select(r => (r.tool, r.result.Value!)),
            total);
    }

    /// <summary>Clears the per-tool split and its loading and failure state.</summary>
    private void ResetTools()
    {
        toolsLoading = false;
        toolsFailed = false;
        failedTools = [];
        cards = [];
    }

    /// <summary>Abandons any call in flight and yields the generation that now owns the panel.</summary>
    private int Restart()
    {
        // Cancel before Dispose, so calls holding the old token observe the cancellation. The new
        // source replaces the old one before the generation moves on.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();

        // Pre-increment, so the returned value equals the generation field that later checks
        // compare against.
        return ++generation;
    }

    /// <summary>Tab label.</summary>
    private string TabLabel(HighlightMode tab) => tab switch
    {
        HighlightMode.Today => L["Period_Today"].Value,
        HighlightMode.Last7Days => L["Period_Last7Days"].Value,
        HighlightMode.MonthToDate => L["Period_MonthToDate"].Value,
        _ => L["PeriodCustom"].Value,
    };

    /// <summary>How much of the headline's tokens were served from cache.</summary>
    private string? CacheText(UsageTotals totals)
        => totals.TotalTokens == 0
            ? null
            : L["CacheShare", Format.Percent((decimal)totals.CacheReadTokens / totals.TotalTokens)].Value;

    /// <summary>
    /// The totals to compare an interval with the one before it, and the key naming that period.
    /// Only the two smallest presets have one: month to date has no matching prior month and a
    /// custom range none at all.
    /// </summary>
    private (decimal Now, decimal Before, string Key)? DeltaBasis => mode switch
    {
        HighlightMode.Today => (Summary.TodayTotals.CostUsd, Summary.YesterdayTotals.CostUsd, "DeltaVsYesterday"),
        HighlightMode.Last7Days => (Summary.Last7Days.CostUsd, Summary.Previous7Days.CostUsd, "DeltaVsPrevious7"),
        _ => null,
    };

    /// <summary>
    /// The change against the previous period, as a signed percentage (a fall wears a true minus).
    /// <see langword="null"/> when either side makes the comparison meaningless.
    /// </summary>
    private string? DeltaText()
    {
        var basis = DeltaBasis;
        // Only Today and Last7Days yield a basis. A missing basis or a zero or negative baseline
        // gives no delta.
        if (basis is not { Before: > 0 } c)
        {
            // A zero baseline divides by zero; a shrunken zero-spend period is not an infinite rise.
            return null;
        }

        // Example: now 150, before 100 gives (150 − 100) / 100 = 0.5, shown as "+50%". Now 80,
        // before 100 gives −0.2, shown as "−20%".
        var change = (c.Now - c.Before) / c.Before;
        // P0 rounds to whole percent, so a change of 0.004 reads as "+0%". The sign is added by
        // hand, and Abs keeps the format from adding its own.
        var magnitude = (change >= 0 ? "+" : "−") + Math.Abs(change).ToString("P0", System.Globalization.CultureInfo.CurrentCulture);

        return L[c.Key, magnitude].Value;
    }

    /// <summary>CSS class for the change: up, down or flat.</summary>
    private string DeltaClass()
    {
        var basis = DeltaBasis;
        if (basis is not { Before: > 0 } c)
        {
            return "";
        }

        // Equal spend gets no class, so an unchanged figure is styled neither up nor down.
        return c.Now == c.Before ? "" : c.Now > c.Before ? "is-up" : "is-down";
    }

    /// <summary>
    /// Exactly one model takes the singular text. Every other count, zero included, uses the plural
    /// with the number.
    /// </summary>
    private string ModelsText(int models)
        => models == 1 ? L["HighlightModelsOne"].Value : L["HighlightModelsMany", models].Value;

    /// <summary>A 0–1 share as a <c>width</c> value for the split.</summary>
    private static string Width(decimal share)
        => (Math.Clamp(share, 0m, 1m) * 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card highlight");
        builder.AddAttribute(2, "aria-labelledby", "h-highlight");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "highlight-head");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "id", "h-highlight");
        builder.AddContent(7, L["HighlightTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "seg");
        builder.AddAttribute(11, "role", "group");
        builder.AddAttribute(12, "aria-label", L["HighlightPeriod"].Value);

        foreach (var tab in Tabs)
        {
            // Each button's callback captures its own tab value.
            var current = tab;
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "data-highlight-tab", current);
            builder.AddAttribute(16, "aria-pressed", mode == current ? "true" : "false");
            // PickAsync returns early for the tab already shown, so clicking it again does not
            // refetch.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(current)));
            builder.AddContent(18, TabLabel(current));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        if (mode == HighlightMode.Custom)
        {
            builder.OpenElement(19, "form");
            builder.AddAttribute(20, "class", "period-custom highlight-custom");
            builder.AddAttribute(21, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ApplyCustomAsync));
            // Prevent the browser's default submit, which would reload the page. Validation and
            // loading run in ApplyCustomAsync instead.
            builder.AddEventPreventDefaultAttribute(22, "onsubmit", true);

            builder.OpenElement(23, "label");
            builder.OpenElement(24, "span");
            builder.AddContent(25, L["PeriodFrom"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                ");
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "id", "highlight-from");
            builder.AddAttribute(29, "type", "date");
            builder.AddAttribute(30, "value", fromText);
            // The typed text is stored on change only. Nothing loads until the form is submitted.
            builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { fromText = e.Value?.ToString(); }));
            // A null value leaves the attribute out entirely. The inputs are marked invalid only
            // while an error is shown.
            builder.AddAttribute(32, "aria-invalid", errorText is null ? null : "true");
            builder.AddAttribute(33, "aria-describedby", errorText is null ? null : "highlight-error");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n            ");

            builder.OpenElement(35, "label");
            builder.OpenElement(36, "span");
            builder.AddContent(37, L["PeriodTo"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                ");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "id", "highlight-to");
            builder.AddAttribute(41, "type", "date");
            builder.AddAttribute(42, "value", toText);
            builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { toText = e.Value?.ToString(); }));
            builder.AddAttribute(44, "aria-invalid", errorText is null ? null : "true");
            builder.AddAttribute(45, "aria-describedby", errorText is null ? null : "highlight-error");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n            ");

            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "submit");
            builder.AddAttribute(49, "class", "btn");
            builder.AddContent(50, L["PeriodApply"].Value);
            builder.CloseElement();

            if (errorText is not null)
            {
                builder.OpenElement(51, "p");
                builder.AddAttribute(52, "id", "highlight-error");
                builder.AddAttribute(53, "class", "field-error");
                builder.AddAttribute(54, "role", "alert");
                builder.AddContent(55, errorText);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Totals is null only under Custom before a range has loaded, or after that load failed.
        // Then only the loading line or nothing is drawn.
        if (Totals is { } totals)
        {
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "class", "highlight-cost");
            builder.AddAttribute(58, "data-highlight-cost");
            builder.AddContent(59, Format.Usd(totals.CostUsd));
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n        ");

            builder.OpenElement(61, "p");
            builder.AddAttribute(62, "class", "highlight-meta");
            builder.AddAttribute(63, "data-highlight-meta");
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "title", Format.TokensFull(totals.TotalTokens));
            builder.AddContent(66, L["HighlightTokens", Format.Tokens(totals.TotalTokens)].Value);
            builder.CloseElement();

            var cacheText = CacheText(totals);
            if (cacheText is not null)
            {
                builder.OpenElement(67, "span");
                builder.AddMarkupContent(68, "· ");
                builder.AddContent(69, cacheText);
                builder.CloseElement();
            }

            var deltaText = DeltaText();
            if (deltaText is not null)
            {
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "highlight-delta " + DeltaClass());
                builder.AddMarkupContent(72, "· ");
                builder.AddContent(73, deltaText);
                builder.CloseElement();
            }

            builder.CloseElement();

            // Loading wins over failure and over the split, so stale cards are never shown next to
            // a spinner.
            if (toolsLoading)
            {
                builder.OpenElement(74, "p");
                builder.AddAttribute(75, "class", "muted");
                builder.AddAttribute(76, "role", "status");
                builder.AddAttribute(77, "aria-busy", "true");
                builder.AddContent(78, L["Loading"].Value);
                builder.CloseElement();
            }
            else if (toolsFailed)
            {
                builder.OpenElement(79, "p");
                builder.AddAttribute(80, "class", "muted");
                builder.AddAttribute(81, "role", "alert");
                builder.AddAttribute(82, "data-highlight-failed");
                builder.AddContent(83, L["HighlightToolsFailed"].Value);
                builder.CloseElement();
            }
            else
            {
                // This is shown alongside the successful tools' cards, so the shares below are
                // read as covering only those tools.
                if (failedTools.Count > 0)
                {
                    // Tool names are localized with the same key prefix as the cards.
                    var failedNames = string.Join(", ", failedTools.Select(t => L["SourceTool_" + t].Value));

                    builder.OpenElement(84, "p");
                    builder.AddAttribute(85, "class", "muted");
                    builder.AddAttribute(86, "role", "alert");
                    builder.AddAttribute(87, "data-highlight-partial");
                    builder.AddContent(88, L["HighlightToolsPartial", failedNames].Value);
                    builder.CloseElement();
                }

                // The cards list is also empty when every tool loaded but the split came out
                // all-zero. That case reads as no tools, not as a failure.
                if (cards.Count == 0)
                {
                    builder.OpenElement(89, "p");
                    builder.AddAttribute(90, "class", "muted");
                    builder.AddAttribute(91, "data-highlight-none");
                    builder.AddContent(92, L["HighlightNoTools"].Value);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(93, "div");
                    builder.AddAttribute(94, "class", "highlight-split");
                    builder.AddAttribute(95, "role", "presentation");
                    // The bar is decorative. The list below carries the same shares for assistive
                    // technology.
                    builder.AddAttribute(96, "aria-hidden", "true");

                    foreach (var card in cards)
                    {
                        builder.OpenElement(97, "span");
                        builder.AddAttribute(98, "class", "highlight-seg");
                        builder.AddAttribute(99, "data-tool", card.Tool);
                        builder.AddAttribute(100, "style", "width: " + Width(card.Share) + "%");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.AddMarkupContent(101, "\r\n                ");

                    builder.OpenElement(102, "h3");
                    builder.AddAttribute(103, "class", "highlight-tools-title");
                    builder.AddContent(104, L["HighlightByTool"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(105, "\r\n                ");

                    builder.OpenElement(106, "ul");
                    builder.AddAttribute(107, "class", "highlight-tools");
                    builder.AddAttribute(108, "aria-label", L["HighlightSplitLabel"].Value);

                    foreach (var card in cards)
                    {
                        builder.OpenElement(109, "li");
                        builder.AddAttribute(110, "class", "highlight-tool");
                        builder.AddAttribute(111, "data-tool", card.Tool);

                        builder.OpenElement(112, "p");
                        builder.AddAttribute(113, "class", "highlight-tool-name");
                        builder.OpenElement(114, "span");
                        builder.AddAttribute(115, "class", "highlight-swatch");
                        builder.AddAttribute(116, "data-tool", card.Tool);
                        builder.AddAttribute(117, "aria-hidden", "true");
                        builder.CloseElement();
                        builder.AddContent(118, L["SourceTool_" + card.Tool].Value);
                        builder.CloseElement();
                        builder.AddMarkupContent(119, "\r\n                            ");

                        builder.OpenElement(120, "p");
                        builder.AddAttribute(121, "class", "highlight-tool-cost");
                        builder.AddContent(122, Format.Usd(card.Totals.CostUsd));
                        builder.AddContent(123, " ");
                        builder.OpenElement(124, "span");
                        builder.AddAttribute(125, "class", "highlight-tool-share");
                        builder.AddContent(126, L["HighlightShareOfTotal", Format.Percent(card.Share)].Value);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(127, "\r\n                            ");

                        builder.OpenElement(128, "p");
                        builder.AddAttribute(129, "class", "highlight-tool-meta");
                        builder.AddContent(130, L["HighlightTokens", Format.Tokens(card.Totals.TotalTokens)].Value);
                        builder.AddMarkupContent(131, " · ");
                        builder.AddContent(132, ModelsText(card.Models));
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }
        }
        else if (customLoading)
        {
            builder.OpenElement(133, "p");
            builder.AddAttribute(134, "class", "muted");
            builder.AddAttribute(135, "role", "status");
            builder.AddAttribute(136, "aria-busy", "true");
            builder.AddContent(137, L["Loading"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    public void Dispose()
    {
        // Cancels any load still in flight when the component is removed.
        cts?.Cancel();
        cts?.Dispose();
    }
}
