using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Export;

/// <summary>
/// CSV and JSON download of the detailed usage, over the period and data source selected
/// in the dashboard. Rows are streamed from the database to the file without accumulating.
/// </summary>
internal static class ExportEndpoints
{
    const string FormatParameter = "format";

    public static void Map(IEndpointRouteBuilder app) =>
        app.MapGet("api/export", GetAsync);

    static async Task<IResult> GetAsync(
        [AsParameters] PeriodQuery query,
        [FromQuery(Name = FormatParameter)] string? format,
        [FromQuery(Name = "dataSource")] string? dataSource,
        [FromQuery(Name = "account")] string? account,
        [FromQuery(Name = "tool")] string? tool,
        [FromQuery(Name = "provider")] string? provider,
        PeriodResolver periods,
        DataSourceResolver sources,
        ExportQueries queries,
        HttpContext http,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // Format is matched case-insensitively; anything else, including a missing value, is
        // rejected before any query runs.
        bool isCsv = string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase);
        bool isJson = string.Equals(format, "json", StringComparison.OrdinalIgnoreCase);
        if (!isCsv && !isJson)
            return ApiProblems.BadRequest("Formato inválido", "'format' deve ser 'csv' ou 'json'.");

        if (!periods.TryResolve(query, out PeriodRange range, out IResult? badRequest))
            return badRequest;

        DataSourceSelection selection = await sources.ResolveAsync(
            dataSource, account, ct, tool, provider);
        if (selection.Error is not null) return selection.Error;
        SourceFilter filter = selection.Filter;

        string type = isCsv ? "csv" : "json";
        string mediaType = isCsv ? "text/csv; charset=utf-8" : "application/json";
        // The header must be set before streaming begins; once the body starts, headers can no
        // longer change.
        http.Response.Headers.ContentDisposition =
            $"attachment; filename=tokens-usage-{FileDate(range.From)}-{FileDate(range.To)}.{type}";

        // Once the first row is written the status line is out, so a database failure
        // mid-stream can only abort the connection; the truncated result is what tells the
        // client the export did not complete. Failures before the response starts still
        // surface through the global handler as a problem response.
        ILogger logger = loggerFactory.CreateLogger("TokensUsage.Probe.Export");
        return Results.Stream(
            stream => WriteOrAbortAsync(http, logger, () => isCsv
                ? ExportWriters.WriteCsvAsync(stream, queries.StreamAsync(range, filter, ct), ct)
                : ExportWriters.WriteJsonAsync(stream, queries.StreamAsync(range, filter, ct), ct), ct),
            mediaType);
    }

    static async Task WriteOrAbortAsync(
        HttpContext http, ILogger logger, Func<Task> write, CancellationToken ct)
    {
        try
        {
            await write();
        }
        catch (Exception error) when (http.Response.HasStarted
            && (error is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            logger.LogError(error, "Export failed after the response started; aborting the connection");
            // Aborting rather than completing normally keeps a truncated file from looking like a
            // finished one.
            http.Abort();
        }
    }

    static string FileDate(DateOnly value) =>
        value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
