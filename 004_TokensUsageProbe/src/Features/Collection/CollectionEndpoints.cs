/*
 * Serves collection status, scan requests and ignored-error toggles. Status combines server
 * address, request counts, the list of configured sources and each collector's live status; scan
 * reads an optional JSON body and forwards to the collector; the ignored-error routes change flags
 * in the source's status store.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Contracts;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Features.Statusline;
using TokensUsage.Probe.Storage;
using TokensUsage.Probe.Storage.Protection;

namespace TokensUsage.Probe.Features.Collection;

/// <summary>
/// GET api/collection/status, POST api/collection/scan and POST/DELETE api/collection/ignored-errors.
/// </summary>
internal static class CollectionEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/collection/status", GetStatusAsync);
        app.MapPost("api/collection/scan", ScanAsync);
        app.MapPost("api/collection/ignored-errors", Ignore);
        app.MapDelete("api/collection/ignored-errors", Unignore);
    }

    private static async Task<IResult> GetStatusAsync(
        ProbeInfo probe,
        IServer server,
        UsageQueries queries,
        DataSourceService sources,
        ClaudeHistoryCollector collector,
        StatuslineSetup statusline,
        DatabaseProtection protection,
        CancellationToken ct)
    {
        // The address the server bound.
        var address = server.Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The port of the first bound address is what the statusline check is given.
        var port = new Uri(address).Port;
        var (sessions, requests) = await queries.GetCountsAsync(ct);
        var items = await sources.ListAsync(ct);
        var statuses = items.Select(item =>
        {
            // A source without live collector status still appears, with the initial status for
            // its root.
            var s = collector.GetStatus(item.Id) ?? CollectionStatusStore.Initial(item.Id, item.RootPath);
            // When the collector has no error code, the source's binding problem is shown in its
            // place.
            return new SourceCollectionStatus(
                item.Id, item.Label, item.Tool, s.RootPath, item.Origin, item.Enabled, s.State,
                s.LastScanAt, s.LastScanDurationMs, s.LastScanNewFiles, s.LastScanNewRequests,
                s.InitialImportCompletedAt, s.FilesTotal, s.FilesProcessed, s.FilesWithErrors, s.Errors,
                s.LastErrorCode ?? sources.GetBindingProblem(item.Id), s.CleanupPeriodDays,
                s.FilesIgnored, s.LinesIgnored);
        }).ToList();

        return TypedResults.Ok(new CollectionStatusResponse(
            probe.Version,
            Environment.MachineName,
            address,
            probe.StartedAt,
            sessions,
            requests,
            statuses,
            protection.Backup,
            protection.LastDowntime,
            // No OTLP receiver runs in this probe.
            new OtlpStatus(false, "", null, 0, 0, 0m, 0m),
            await statusline.GetStatusAsync(port, ct)));
    }

    /// <summary>
    /// No body (or an empty one) scans every source; a DataSourceId scans that source, and a Path
    /// with it only that file. Answers 202 once the scan is queued.
    /// </summary>
    private static async Task<IResult> ScanAsync(
        HttpContext http,
        DataSourceRepository repository,
        ClaudeHistoryCollector collector,
        CancellationToken ct)
    {
        // Read by hand: a bound body would make the route refuse a POST without a JSON body, which
        // is how the Companion asks for a scan.
        CollectionScanRequest? request;
        // A JSON content type with a body that does not parse gives 400; any other content type
        // makes the body ignored, as if it were absent.
        try
        {
            request = http.Request.HasJsonContentType()
                ? await http.Request.ReadFromJsonAsync<CollectionScanRequest>(ct)
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return ApiProblems.BadRequest("Corpo inválido", "O corpo deve ser um objeto JSON com dataSourceId e path.");
        }

        // Without a source id a path is refused, because a path only means something relative to
        // one source's root.
        if (request?.DataSourceId is not { } id)
        {
            if (!string.IsNullOrWhiteSpace(request?.Path))
                return ApiProblems.BadRequest("Fonte obrigatória", "Informe 'dataSourceId' junto com 'path'.");
            collector.RequestScanAll();
            return TypedResults.Accepted((string?)null);
        }

        if (await repository.GetAsync(id, ct) is not { } source)
            return ApiProblems.NotFound("Fonte não encontrada", $"Não há fonte de dados com id {id}.");
        // InvalidPath becomes 400; any other refusal, such as a stopped source, becomes 409.
        return collector.RequestScan(source, string.IsNullOrWhiteSpace(request.Path) ? null : request.Path) switch
        {
            ScanRequestResult.Accepted => TypedResults.Accepted((string?)null),
            ScanRequestResult.InvalidPath => ApiProblems.BadRequest(
                "Pasta inválida", "A pasta da fonte não é uma pasta local legível."),
            _ => ApiProblems.Conflict("Fonte parada", "A fonte não está sendo coletada agora."),
        };
    }

    /// <summary>
    /// Unlike scan, these routes bind the body with [FromBody], so a request without one is
    /// rejected before Apply runs.
    /// </summary>
    private static IResult Ignore([FromBody] IgnoredErrorRequest request, ClaudeHistoryCollector collector)
        => Apply(request, collector, ignore: true);

    private static IResult Unignore([FromBody] IgnoredErrorRequest request, ClaudeHistoryCollector collector)
        => Apply(request, collector, ignore: false);

    private static IResult Apply(IgnoredErrorRequest request, ClaudeHistoryCollector collector, bool ignore)
    {
        var store = collector.GetStatusStore(request.DataSourceId);
        // An unknown source and an unrecorded error both become 404; every other outcome answers
        // 204.
        var outcome = store is null ? IgnoreOutcome.NotFound
            : ignore ? store.Ignore(request.Path, request.Code, request.Line)
            : store.Unignore(request.Path, request.Code, request.Line);
        return outcome == IgnoreOutcome.NotFound
            ? ApiProblems.NotFound("Erro não encontrado", "Esse erro de arquivo não está mais registrado para a fonte.")
            : TypedResults.NoContent();
    }
}
