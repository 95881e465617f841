/*
 * Chooses which tools to query from an optional selection, then turns per-tool breakdowns into
 * cards ranked by cost, each carrying its share of the total cost.
 */
using TokensUsage.Contracts;

namespace TokensUsage.Web.Services;

public sealed record ToolHighlightCard(DataSourceTool Tool, UsageTotals Totals, int Models, decimal Share);

public static class ToolHighlight
{
    /// <summary>
    /// Null, unparsable or undefined names, such as numbers outside the enum, fall back to every
    /// tool.
    /// </summary>
    public static IReadOnlyList<DataSourceTool> ToolsToQuery(string? selectedTool) =>
        Enum.TryParse(selectedTool, ignoreCase: true, out DataSourceTool selected) && Enum.IsDefined(selected)
            ? [selected]
            : Enum.GetValues<DataSourceTool>();

    public static IReadOnlyList<ToolHighlightCard> Build(IEnumerable<(DataSourceTool Tool, BreakdownResponse Breakdown)> perTool, decimal totalCostUsd) =>
        [.. perTool
            .Where(item => item.Breakdown.Totals.Requests > 0)
            .Select(item => new ToolHighlightCard(
                item.Tool,
                item.Breakdown.Totals,
                item.Breakdown.Rows.Count,
                totalCostUsd > 0 ? Math.Min(1, item.Breakdown.Totals.CostUsd / totalCostUsd) : 0))
            .OrderByDescending(card => card.Totals.CostUsd)
            .ThenBy(card => card.Tool)];
}
