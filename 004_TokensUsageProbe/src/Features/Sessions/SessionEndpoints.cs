/*
 * Serves two GET endpoints for sessions, a paged list and a single detail. Both fetch per-session
 * group rows and subagent counts under the resolved data source, then fold them through Summarize
 * into one summary per session. The list applies the period and project in the queries, applies
 * the free-text search in memory, and pages last. The detail ignores any period, returns 404 when
 * the session has no rows, and only then loads the session's events.
 */
using TokensUsage.Probe.Features.Common;
using TokensUsage.Contracts;
using System.Data.Common;
using Microsoft.AspNetCore.Mvc;

namespace TokensUsage.Probe.Features.Sessions;

internal static class SessionEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/sessions", ListAsync);
        app.MapGet("api/sessions/{sessionId}", DetailAsync);
    }

    private static async Task<IResult> ListAsync([AsParameters] PeriodQuery query, [FromQuery] string? project, [FromQuery] string? search,
        [FromQuery] string? limit, [FromQuery] string? offset, [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account, [FromQuery(Name = "tool")] string? tool, [FromQuery(Name = "provider")] string? provider,
        PeriodResolver periods, DataSourceResolver sources, UsageQueries queries, CancellationToken ct)
    {
        if (!ApiProblems.TryParseLimit(limit, 50, out var take, out var badLimit)) return badLimit!;
        if (!ApiProblems.TryParseOffset(offset, out var skip, out var badOffset)) return badOffset!;
        if (!periods.TryResolve(query, out var range, out var error)) return error!;
        var source = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (source.Error != null) return source.Error;
        // An empty project is passed as null, and the same value goes to the subagent count query
        // so both match.
        var groups = await queries.GetSessionGroupsAsync(range, string.IsNullOrEmpty(project) ? null : project, null, source.Filter, ct);
        var subagentCounts = await queries.GetSessionSubagentCountsAsync(range, string.IsNullOrEmpty(project) ? null : project, null, source.Filter, ct);
        var sessions = Summarize(groups, subagentCounts);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The search is a case-insensitive substring match on session id, project name or
            // branch. A null project name or branch never matches.
            sessions = sessions.Where(s => s.SessionId.Contains(term, StringComparison.OrdinalIgnoreCase) || (s.ProjectName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) || (s.GitBranch?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        }
        // Count is taken before Skip and Take, so it covers every match: with 120 matches, offset
        // 100 and limit 50, it returns 20 sessions and a count of 120.
        return TypedResults.Ok(new SessionListResponse(range.From, range.To, sessions.Count, sessions.Skip(skip).Take(take).ToList()));
    }

    private static async Task<IResult> DetailAsync(string sessionId, [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account, [FromQuery(Name = "tool")] string? tool, [FromQuery(Name = "provider")] string? provider,
        DataSourceResolver sources, UsageQueries queries, RequestMapper mapper, CancellationToken ct)
    {
        var source = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (source.Error != null) return source.Error;
        // Passing no period means every row of the session is counted, whatever its date.
        var groups = await queries.GetSessionGroupsAsync(null, null, sessionId, source.Filter, ct);
        var subagentCounts = await queries.GetSessionSubagentCountsAsync(null, null, sessionId, source.Filter, ct);
        // An empty group list gives no summary, which leads to the 404 below.
        var session = Summarize(groups, subagentCounts).FirstOrDefault();
        if (session == null) return ApiProblems.NotFound("Sessão não encontrada", "Não há requisições para a sessão informada.");
        var events = await queries.GetSessionEventsAsync(sessionId, source.Filter, ct);
        return TypedResults.Ok(new SessionDetailResponse(session, events.Select(mapper.ToItem).ToList()));
    }

    /// <summary>
    /// Rows are grouped by exact, case-sensitive session id, and their totals are added from
    /// UsageTotals.Empty. Start is the earliest FirstMs and end is the latest LastMs. Checked casts
    /// throw OverflowException when a summed count exceeds int. A session missing from
    /// subagentCounts gets 0. Sessions are sorted by newest end first, with ties broken by id.
    /// </summary>
    private static List<SessionSummary> Summarize(IReadOnlyList<SessionGroupRow> groups, IReadOnlyDictionary<string, int> subagentCounts) => groups.GroupBy(g => g.SessionId, StringComparer.Ordinal).Select(session =>
    {
        var totals = session.Select(g => g.ToTotals()).Aggregate(UsageTotals.Empty, TotalsMath.Plus);
        var project = Predominant(session, g => g.ProjectPath);
        return new SessionSummary(session.Key, project, Names.ProjectName(project), Predominant(session, g => g.GitBranch),
            DateTimeOffset.FromUnixTimeMilliseconds(session.Min(g => g.FirstMs)), DateTimeOffset.FromUnixTimeMilliseconds(session.Max(g => g.LastMs)), Predominant(session, g => g.Model), totals, checked((int)session.Sum(g => g.Subagents)), subagentCounts.GetValueOrDefault(session.Key), Money.FromNanos(session.Sum(g => g.SubagentCostNanos)), checked((int)session.Sum(g => g.SubagentUnpricedRequests)));
    }).OrderByDescending(s => s.EndedAt).ThenBy(s => s.SessionId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Rows whose key is null or empty are skipped. The value with the highest summed cost wins,
    /// then the one with more requests, then the ordinal-first name. For example, main with cost 30
    /// and 2 requests loses to dev with cost 30 and 5 requests. Returns null when no row has a
    /// value.
    /// </summary>
    private static string? Predominant(IEnumerable<SessionGroupRow> rows, Func<SessionGroupRow, string?> key) => rows.Where(r => !string.IsNullOrEmpty(key(r))).GroupBy(key).Select(g => (Name: g.Key, Cost: g.Sum(r => r.CostNanos), Requests: g.Sum(r => r.Requests))).OrderByDescending(x => x.Cost).ThenByDescending(x => x.Requests).ThenBy(x => x.Name, StringComparer.Ordinal).Select(x => x.Name).FirstOrDefault();
}
