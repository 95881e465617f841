/*
 * Serves GET api/breakdown. It checks the requested dimension, resolves the period and then the
 * data-source selection, and returns the rows built by BreakdownService. Each failed step returns
 * its own error result before any usage query runs.
 */
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Breakdown;

internal static class BreakdownEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/breakdown", GetAsync);
    }

    private static async Task<IResult> GetAsync(
        [AsParameters] PeriodQuery query,
        [FromQuery] string? dimension,
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        PeriodResolver periods,
        DataSourceResolver sources,
        BreakdownService service,
        CancellationToken ct)
    {
        // When the dimension cannot be parsed, the bad-request problem lists every
        // BreakdownDimension name as an accepted value.
        if (!PeriodResolver.ParseEnum<BreakdownDimension>(dimension, out var parsedDimension))
            return ApiProblems.BadRequest("Dimensão inválida", $"'dimension' deve ser um de: {string.Join(", ", Enum.GetNames<BreakdownDimension>())}.");
        // The resolver builds its own error result, and that result is returned unchanged.
        if (!periods.TryResolve(query, out var range, out var periodError))
            return periodError!;
        // The tool and provider filters are passed after the cancellation token, matching the
        // resolver's parameter order.
        var selection = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        if (selection.Error is not null)
            return selection.Error;

        // Only a resolved range and filter reach the service, so it never has to validate input
        // itself.
        var response = await service.BuildAsync(range, parsedDimension, selection.Filter, ct);
        return TypedResults.Ok(response);
    }
}
