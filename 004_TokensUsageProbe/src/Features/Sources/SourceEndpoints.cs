using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Contracts;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Sources;

/// <summary>
/// Endpoints for data sources (listing, detection, CRUD).
/// </summary>
internal static class SourceEndpoints
{
    /// <summary>
    /// Maps the data source "api/sources" endpoints (list, detect and create) onto "app".
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // GET api/sources (list)
        app.MapGet("api/sources", ListAsync);

        // POST api/sources (manual registration)
        app.MapPost("api/sources", CreateAsync);

        // POST api/sources/detect (detect candidate sources)
        app.MapPost("api/sources/detect", DetectAsync);

        // PATCH api/sources/{id} (update label and state)
        app.MapMethods("api/sources/{id}", [HttpMethods.Patch], UpdateAsync);

        // DELETE api/sources/{id} (remove a manual source)
        app.MapDelete("api/sources/{id}", DeleteAsync);
    }

    /// <summary>
    /// Result for GET api/sources, the list of configured data sources.
    /// </summary>
    private static async Task<IResult> ListAsync(DataSourceService sources, CancellationToken ct)
    {
        // Read the source list
        var items = await sources.ListAsync(ct);

        // Respond with the list
        return TypedResults.Ok(new DataSourceListResponse(items));
    }

    /// <summary>
    /// Result for POST api/sources/detect, rescans standard discoverable Claude Code
    /// divergent profile history roots and then returns <see cref="DataSourceListResponse"/>.
    /// </summary>
    private static async Task<IResult> DetectAsync(DataSourceService sources, CancellationToken ct)
    {
        // Detect candidate local directories
        await sources.DetectAsync(ct);

        // Read the source list
        var items = await sources.ListAsync(ct);

        // Respond with the list
        return TypedResults.Ok(new DataSourceListResponse(items));
    }

    /// <summary>
    /// Parses to a JsonDocument first so that a conversion failure on "$.tool" can be told apart
    /// from malformed JSON: a bad tool value gets the tool answer, anything else the generic shape
    /// answer.
    /// </summary>
    private static async Task<IResult> CreateAsync(HttpContext http, DataSourceService sources, CancellationToken ct)
    {
        DataSourceCreateRequest? request;
        try
        {
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            try
            {
                request = System.Text.Json.JsonSerializer.Deserialize(doc, ContractsJsonContext.Default.DataSourceCreateRequest);
            }
            catch (System.Text.Json.JsonException ex) when (string.Equals(
                ex.Path, "$.tool", StringComparison.OrdinalIgnoreCase))
            { return InvalidTool(); }
        }
        catch (System.Text.Json.JsonException) { return InvalidBody("""{"tool": "ClaudeCode", "rootPath": "...", "label": "..."}"""); }
        // A literal JSON null body deserializes to null rather than throwing, and gets the same
        // shape answer.
        if (request is null) return InvalidBody("""{"tool": "ClaudeCode", "rootPath": "...", "label": "..."}""");

        var result = await sources.AddManualAsync(request.Tool, request.RootPath, request.Label, ct);
        switch (result.Status)
        {
            case DataSourceCreateStatus.Created:
                // Answer with the stored item and its rooted location.
                var created = await sources.GetItemAsync(result.Source!.Id, ct);
                // Covers the row vanishing between insert and read-back, e.g. a concurrent delete.
                return created is null ? ApiProblems.NotFound("Fonte não encontrada", "A fonte cadastrada não pôde ser lida.")
                    : TypedResults.Created($"/{ApiRoutes.SourceFor(created.Id)}", created);
            case DataSourceCreateStatus.InvalidTool: return InvalidTool();
            case DataSourceCreateStatus.InvalidLabel: return InvalidLabel();
            case DataSourceCreateStatus.Duplicate:
                return ApiProblems.Conflict(
                    "Pasta já cadastrada", "Já existe uma fonte desta ferramenta com essa pasta.");
            // Every remaining status is treated as a path rejection and phrased by its
            // RootPathProblem.
            default: return ApiProblems.BadRequest("Pasta inválida", PathProblemDetail(result.PathProblem));
        }
    }

    private static async Task<IResult> UpdateAsync(long id, HttpContext http, DataSourceService sources,
        CancellationToken ct)
    {
        DataSourceUpdateRequest? request;
        try
        {
            // Deserialized straight from the stream: unlike create, no field here needs its own
            // error answer.
            request = await System.Text.Json.JsonSerializer.DeserializeAsync(http.Request.Body,
                ContractsJsonContext.Default.DataSourceUpdateRequest, ct);
        }
        catch (System.Text.Json.JsonException) { return InvalidBody("""{"label": "...", "enabled": true}"""); }
        if (request is null) return InvalidBody("""{"label": "...", "enabled": true}""");

        // Only the status is used; the returned record is discarded in favour of the item
        // projection read below.
        var (status, _) = await sources.UpdateAsync(id, request.Label, request.Enabled, ct);
        if (status is DataSourceUpdateStatus.InvalidLabel) return InvalidLabel();

        // Any status other than Updated or InvalidLabel is answered as not found.
        var item = status is DataSourceUpdateStatus.Updated ? await sources.GetItemAsync(id, ct) : null;
        return item is not null ? TypedResults.Ok(item) : SourceNotFound();
    }

    private static async Task<IResult> DeleteAsync(long id, DataSourceService sources,
        ClaudeHistoryCollector collector, CancellationToken ct)
    {
        // The blocker check runs without the scans lock, so a source that cannot be deleted never
        // suspends collection.
        var result = await sources.GetDeleteBlockerAsync(id, ct);
        if (result is null)
        {
            // Detach the source's files while holding the scans lock: the delete itself destroys
            // the still-running scan's insert targets (FK nulls), the attribution lock would not
            // stop an in-flight scan, and settings changes must not fight a config save.
            await using var detached = await collector.SuspendAsync(id, ct);
            // The delete re-reports its own result, so a blocker that appeared after the unlocked
            // check still surfaces here.
            result = await sources.DeleteAsync(id, ct);
        }
        // Any result not listed, such as a non-manual source, falls to the default conflict
        // answer.
        return result switch
        {
            DataSourceDeleteResult.Deleted => TypedResults.NoContent(),
            // An absent id reports there is nothing to remove.
            DataSourceDeleteResult.NotFound => SourceNotFound(),
            DataSourceDeleteResult.HasEvents => ApiProblems.Conflict(
                "Fonte com requisições",
                "A fonte tem requisições importadas: ela pode ser desativada, não removida."),
            _ => ApiProblems.Conflict(
                "Fonte não manual", "Só fontes cadastradas à mão podem ser removidas; esta pode ser desativada."),
        };
    }

    /// <summary>
    /// The shared "source not found" answer, for the panel's event filter and the rename/delete edge cases.
    /// </summary>
    internal static IResult SourceNotFound() => ApiProblems.NotFound(
        "Fonte não encontrada", "A fonte de dados informada não existe.");

    /// <summary>
    /// The shared "unreadable body" answer, naming the expected shape (each caller's).
    /// </summary>
    private static IResult InvalidBody(string shape) => ApiProblems.BadRequest("Corpo inválido",
        "O corpo deve ser um JSON no formato " + shape + ".");

    /// <summary>
    /// The shared "tool" answer — the same for the body's missing field and for an unknown tool.
    /// </summary>
    private static IResult InvalidTool() => ApiProblems.BadRequest(
        "Ferramenta inválida", "Informe uma ferramenta suportada (ex.: ClaudeCode).");

    /// <summary>
    /// The shared label answer, naming the allowed label length.
    /// </summary>
    private static IResult InvalidLabel() => ApiProblems.BadRequest("Apelido inválido",
        "O apelido deve ter de 1 a 40 caracteres, sem espaço nas pontas nem caracteres de controle.");

    /// <summary>
    /// The BadRequest detail for a rejected <c>rootPath</c> — one phrase per reason, so the
    /// user is guided instead of shown an opaque "invalid".
    /// </summary>
    private static string PathProblemDetail(RootPathProblem problem) => problem switch
    {
        RootPathProblem.Blank => "Informe a pasta.",
        RootPathProblem.NotLocal => "A pasta precisa ser local: sem caminho de rede (\\) e sem ':' fora da letra do drive.",
        RootPathProblem.NotAbsolute => "Informe o caminho completo da pasta.",
        RootPathProblem.DriveRoot => "A pasta não pode ser a raiz de um drive.",
        RootPathProblem.Missing => "A pasta não existe.",
        RootPathProblem.Link => "A pasta não pode passar por um link (junction, link simbólico ou reparse point).",
        RootPathProblem.Unreadable => "Não foi possível conferir a pasta.",
        _ => "A pasta não tem o histórico da ferramenta (no Claude Code, a subpasta 'projects').",
    };
}
