using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// A group's request total: requests, tokens, and cost as a compact key/value
/// summary. Token counts abbreviate (UsageFormat.Tokens) with the exact figure
/// behind a title tooltip; cost flags reuse FlagChips.
/// </summary>
public partial class RequestSubtotal : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<RequestItem> Items { get; set; } = [];

    /// <summary>
    /// Recomputed in OnParametersSet so a new Items list from the parent refreshes the figures; an
    /// empty list gives 0 tokens and 0 cost.
    /// </summary>
    private long tokens;
    private decimal cost;

    /// <summary>
    /// The group's cost exactness: UNPRICED when any row has no cost (the subtotal
    /// is then a floor), ESTIMATED when any priced row was estimated.
    /// </summary>
    private IReadOnlyList<RequestFlag> Flags
    {
        get
        {
            var flags = new List<RequestFlag>();
            if (Items.Any(r => r.CostUsd is null)) flags.Add(RequestFlag.Unpriced);
            // Estimated is raised only from priced rows, so an unpriced row carrying Estimated
            // adds nothing here.
            if (Items.Any(r => r.CostUsd is not null && r.Flags.Contains(RequestFlag.Estimated)))
                flags.Add(RequestFlag.Estimated);
            return flags;
        }
    }

    protected override void OnParametersSet()
    {
        tokens = Items.Sum(r =>
            r.InputTokens + r.OutputTokens + r.CacheReadTokens
            + r.CacheWrite5mTokens + r.CacheWrite1hTokens + r.CacheWriteUnspecifiedTokens);
        // Rows with a null CostUsd add zero, so the total counts priced rows only; the Unpriced
        // flag marks it as a floor.
        cost = Items.Sum(r => r.CostUsd ?? 0m);
    }
}
