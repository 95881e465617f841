/*
 * Splits usage and cost for a period by one chosen dimension. BuildAsync first reads the overall
 * totals for the range and source filter. It then loads grouped rows through a SQL key expression
 * chosen per dimension. Those rows are shaped into a flat list or a two-level parent/child tree.
 * Every row carries its share of the overall cost, and rows at each level are sorted by cost, then
 * request count, then key.
 */
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Breakdown;

/// <summary>
/// Distribuição de uso e custo por dimensão, com a fatia de cada grupo no custo total.
/// </summary>
internal sealed class BreakdownService(UsageQueries queries)
{
    private const string MainAgentKey = "main";

    /// <summary>The tool of the data source each event was collected from.</summary>
    private const string ToolExpression =
        "COALESCE((SELECT ds.tool FROM data_sources ds WHERE ds.id = usage_events.data_source_id), '')";

    public async Task<BreakdownResponse> BuildAsync(
        PeriodRange range, BreakdownDimension dimension, SourceFilter source, CancellationToken ct)
    {
        // These overall totals are the denominator for every row's share, so they use the same
        // range and source filter as the groups.
        var totals = await queries.GetTotalsAsync(range, null, source, ct);
        var rows = await BuildRowsAsync(range, dimension, totals.CostUsd, source, ct);

        return new BreakdownResponse(dimension, range.From, range.To, totals, rows);
    }

    /// <summary>
    /// Callers that already hold a total cost can call this directly and skip the totals query that
    /// BuildAsync makes.
    /// </summary>
    public async Task<IReadOnlyList<BreakdownRow>> BuildRowsAsync(
        PeriodRange range, BreakdownDimension dimension, decimal totalCost, SourceFilter source,
        CancellationToken ct)
    {
        var groups = await LoadGroupsAsync(range, dimension, source, ct);

        return BuildRows(dimension, groups, totalCost);
    }

    /// <summary>Lê os grupos da dimensão.</summary>
    public Task<IReadOnlyList<GroupRow>> LoadGroupsAsync(
        PeriodRange range, BreakdownDimension dimension, SourceFilter source, CancellationToken ct) => dimension switch
    {
        BreakdownDimension.Project =>
            queries.GetGroupsAsync(range, "COALESCE(project_path, '')",
                "COALESCE(git_branch, '')", source, ct),
        BreakdownDimension.Agent =>
            queries.GetGroupsAsync(range,
                "CASE WHEN is_sidechain = 0 THEN 'main' " +
                "ELSE COALESCE(NULLIF(attribution_agent, ''), NULLIF(agent_id, ''), '') END",
                "CASE WHEN is_sidechain = 0 THEN NULL ELSE COALESCE(agent_id, '') END", source, ct),
        BreakdownDimension.Model => queries.GetGroupsAsync(range, "COALESCE(model, '')", null, source, ct),
        BreakdownDimension.Effort => queries.GetGroupsAsync(range, "COALESCE(effort, '')", null, source, ct),
        BreakdownDimension.Tool => queries.GetGroupsAsync(range, ToolExpression, null, source, ct),
        BreakdownDimension.Day => queries.GetGroupsAsync(range,
            "date(timestamp_utc / 1000, 'unixepoch', 'localtime')", null, source, ct),
        BreakdownDimension.ToolProject =>
            queries.GetGroupsAsync(range, ToolExpression, "COALESCE(project_path, '')", source, ct),
        _ => queries.GetGroupsAsync(range, "COALESCE(speed, '')", null, source, ct),
    };

    /// <summary>Projetos (→ ramos), agentes e ferramentas (→ projetos) viram hierarquias; as demais dimensões são planas.</summary>
    public IReadOnlyList<BreakdownRow> BuildRows(
        BreakdownDimension dimension, IReadOnlyList<GroupRow> groups, decimal totalCost) => dimension switch
    {
        BreakdownDimension.Project =>
            Nested(groups, totalCost, key => Names.ProjectName(key)),
        BreakdownDimension.Agent =>
            Nested(groups, totalCost, _ => null, dropRedundantChildren: true),
        BreakdownDimension.ToolProject => Nested(groups, totalCost, _ => null),
        _ => Flat(groups, totalCost),
    };

    /// <summary>
    /// A null Key1 becomes an empty-string key. Flat rows never get a label or children.
    /// </summary>
    private static IReadOnlyList<BreakdownRow> Flat(IReadOnlyList<GroupRow> groups, decimal totalCost) =>
        Order(groups.Select(g => Row(g.Key1 ?? "", null, g.ToTotals(), totalCost, null)));

    /// <summary>
    /// Groups are merged by Key1 into parents, and Key2 values become their children. The label
    /// function can give a parent a display name different from its key.
    /// </summary>
    private static IReadOnlyList<BreakdownRow> Nested(
        IReadOnlyList<GroupRow> groups, decimal totalCost, Func<string, string?> label,
        bool dropRedundantChildren = false) =>
        Order(groups.GroupBy(g => g.Key1 ?? "").Select(parent =>
        {
            // A null Key2 never yields a child. For the Agent dimension that covers every
            // main-agent row, whose second key is NULL in SQL. When dropRedundantChildren is set,
            // empty Key2 values are also skipped.
            var children = parent
                .Where(g => g.Key2 is not null && (!dropRedundantChildren || g.Key2.Length > 0))
                .Select(g => Row(g.Key2!, null, g.ToTotals(), totalCost, null))
                .ToList();
            // A sidechain with no attribution agent gets its agent_id as Key1 and the same
            // agent_id as Key2. That produces one child equal to its parent, which is removed
            // here.
            if (dropRedundantChildren && children.Count == 1 && children[0].Key == parent.Key)
                children.Clear(); // um único filho com a mesma chave do pai é redundante
            // Parent totals add up every group under the key, including rows excluded as children.
            // A parent can therefore exceed the sum of its children.
            var parentTotals = parent.Select(g => g.ToTotals()).Aggregate(UsageTotals.Empty, (a, b) => a.Plus(b));
            var parentLabel = label(parent.Key);
            // A label is kept only when it is non-null and differs from the key. For example,
            // Project passes keys through Names.ProjectName, while Agent and ToolProject always
            // return null.
            return Row(parent.Key, parentLabel is not null && parentLabel != parent.Key ? parentLabel : null,
                parentTotals, totalCost, children.Count == 0 ? null : Order(children));
        }));

    /// <summary>
    /// Each share, parent or child, is measured against the same overall cost rather than against
    /// its parent's cost.
    /// </summary>
    private static BreakdownRow Row(
        string key, string? label, UsageTotals totals, decimal totalCost, IReadOnlyList<BreakdownRow>? children) =>
        new(key, label, totals, TotalsMath.ShareOf(totals.CostUsd, totalCost), children);

    /// <summary>
    /// The final ordinal key comparison makes ties in cost and requests sort the same way on every
    /// call.
    /// </summary>
    private static IReadOnlyList<BreakdownRow> Order(IEnumerable<BreakdownRow> rows) =>
        rows.OrderByDescending(r => r.Totals.CostUsd).ThenByDescending(r => r.Totals.Requests)
            .ThenBy(r => r.Key, StringComparer.Ordinal).ToList();
}
