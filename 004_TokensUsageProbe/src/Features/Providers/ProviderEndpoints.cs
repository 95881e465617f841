/*
 * Lists the providers that the current selection spends on. Only dataSource and tool are read from
 * the query string before the filter goes to UsageQueries.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Providers;

/// <summary>
/// <c>GET /api/providers</c> — the upstream providers the current selection spends on.
/// </summary>
internal static class ProviderEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/providers", ListAsync);
    }

    private static async Task<IResult> ListAsync(
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "tool")] string? tool,
        DataSourceResolver sources,
        UsageQueries queries,
        CancellationToken ct)
    {
        // Account and provider are passed as null, so the selection is never narrowed to a
        // provider before its providers are listed.
        var selection = await sources.ResolveAsync(dataSource, null, ct, tool, null);
        if (selection.Error is { } error)
        {
            return error;
        }

        var providers = await queries.GetProvidersAsync(selection.Filter, ct);
        return TypedResults.Ok(new ProviderListResponse(providers));
    }
}
