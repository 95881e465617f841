/*
 * Serves the rolling limits meters over HTTP. The query-string selection is resolved first, and
 * only a valid filter reaches the limits service, whose response is returned as 200 OK.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Limits;

/// <summary>
/// <c>GET /api/limits?dataSource=&amp;account=&amp;tool=&amp;provider=</c> — the rolling limits meters for the
/// resolved selection; an invalid selection returns the resolver's error.
/// </summary>
internal static class LimitsEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/limits", GetAsync);
    }

    private static async Task<IResult> GetAsync(
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        DataSourceResolver sources,
        LimitsService limits,
        CancellationToken ct)
    {
        // The cancellation token comes before tool and provider here, so the argument order
        // differs from the query parameter order.
        var selection = await sources.ResolveAsync(dataSource, account, ct, tool, provider);
        // A resolver error is returned as it is, before any limits query runs.
        if (selection.Error is { } error)
        {
            return error;
        }

        var response = await limits.GetAsync(selection.Filter, ct);
        return TypedResults.Ok(response);
    }
}
