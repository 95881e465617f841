/*
 * Serves a GET endpoint that lists the most expensive requests in a period, with summaries for
 * three cost flags. The filter, limit, period and data source are checked in that order, and the
 * first failure is returned as the response. The chosen filter becomes a predicate over classified
 * requests, which the scanner uses to collect the top rows. Each row is then mapped to an item and
 * a detail and given a rank.
 */
using TokensUsage.Probe.Features.Common;
using TokensUsage.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace TokensUsage.Probe.Features.Requests;

internal static class ExpensiveRequestEndpoints
{
    public static void Map(IEndpointRouteBuilder app) => app.MapGet("api/requests/expensive", GetAsync);

    private static async Task<IResult> GetAsync([AsParameters] PeriodQuery query, [FromQuery] string? filter, [FromQuery] string? limit,
        [FromQuery(Name = "dataSource")] string? dataSource, [FromQuery(Name = "account")] string? account, [FromQuery(Name = "tool")] string? tool, [FromQuery(Name = "provider")] string? provider,
        PeriodResolver periods, DataSourceResolver sources, ExpensiveScanner scanner, RequestMapper mapper, CancellationToken ct)
    {
        var parsed = ExpensiveFilter.All;
        // An empty or blank filter keeps All. Text that does not parse returns a 400 that names
        // the accepted values.
        if (!string.IsNullOrWhiteSpace(filter) && !PeriodResolver.ParseEnum(filter, out parsed)) return ApiProblems.BadRequest("Filtro inválido", "'filter' deve ser All, CacheWrite1h, FastMode ou HaikuOver100k.");
        // A missing limit falls back to 50. Invalid text returns the problem result from
        // TryParseLimit.
        if (!ApiProblems.TryParseLimit(limit, 50, out var take, out var badLimit)) return badLimit!;
        if (!periods.TryResolve(query, out var range, out var error)) return error!;
        var source = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (source.Error != null) return source.Error;
        // Each flag filter keeps only requests with the matching flag set, and All accepts every
        // request.
        var wanted = parsed switch { ExpensiveFilter.CacheWrite1h => (Func<Classified, bool>)(c => c.OneHour), ExpensiveFilter.FastMode => c => c.Fast, ExpensiveFilter.HaikuOver100k => c => c.HaikuOver100k, _ => _ => true };
        // The scanner also receives whether no flag filter was chosen, along with the source
        // filter.
        var result = await scanner.ScanAsync(range, wanted, take, parsed == ExpensiveFilter.All, source.Filter, ct, true);
        // Ranks start at 1 and follow the order of result.Top, so its third entry gets rank 3.
        var rows = result.Top.Select((c, i) => new ExpensiveRequest(i + 1, mapper.ToItem(c), mapper.ToDetail(c))).ToList();
        return TypedResults.Ok(new ExpensiveRequestsResponse(range.From, range.To, parsed, result.CacheWrite1h, result.FastMode, result.HaikuOver100k, rows));
    }
}

internal sealed record ScanResult(FlagSummary CacheWrite1h, FlagSummary FastMode, FlagSummary HaikuOver100k, IReadOnlyList<Classified> Top);
