using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Statusline;

/// <summary>
/// POST /api/statusline — receives the Claude Code status-line payload.
/// </summary>
/// <remarks>
/// Local-only: a connection not from 127.0.0.1/::1 is refused with 403, a browser-tied
/// request (Origin header or Sec-Fetch-Site) with 403 so an arbitrary page cannot drive the
/// probe's file reads, a non-JSON body with 415, an oversized body with 413 — all as RFC 9457
/// details like the rest of the contract (C15). The payload is bounds-checked before it is
/// handed to the service.
/// </remarks>
internal static class StatuslineEndpoints
{
    /// <summary>The documented payload is a few hundred bytes; this ceiling is generous and still small.</summary>
    public const int MaxBodyBytes = 16 * 1024;

    public static void Map(IEndpointRouteBuilder app) =>
        app.MapPost("api/statusline", ReceiveAsync);

    private static async Task<IResult> ReceiveAsync(
        HttpContext http, StatuslineService service, CancellationToken ct)
    {
        var remote = http.Connection.RemoteIpAddress;
        // A connection with no remote address cannot be proven local, so it is refused too.
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote))
        {
            return TypedResults.Problem(
                detail: "Esta rota só aceita chamadas feitas neste computador.",
                statusCode: StatusCodes.Status403Forbidden, title: "Acesso não permitido");
        }

        // Browsers attach either header to fetch/XHR; the CLI status line is a plain request
        // that sends neither, so any browser-tied request is refused before the body is read.
        if (http.Request.Headers.ContainsKey("Origin") || BrowserFetchSite(http.Request))
        {
            return TypedResults.Problem(
                detail: "Esta rota não aceita chamadas feitas por páginas do navegador.",
                statusCode: StatusCodes.Status403Forbidden, title: "Acesso não permitido");
        }

        if (!http.Request.HasJsonContentType())
        {
            return TypedResults.Problem(
                detail: "Envie o corpo como JSON (Content-Type: application/json).",
                statusCode: StatusCodes.Status415UnsupportedMediaType,
                title: "Tipo de conteúdo não suportado");
        }

        // A declared oversize body is refused without reading. The read loop below still enforces
        // the limit when Content-Length is absent or understated.
        if (http.Request.ContentLength is > MaxBodyBytes)
        {
            return TooLarge();
        }

        // Buffer incrementally rather than trusting Content-Length (chunked bodies have none).
        var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await http.Request.Body.ReadAsync(chunk, ct)) > 0)
        {
            // Checked before writing, so the buffer never holds more than MaxBodyBytes. A body of
            // exactly MaxBodyBytes is accepted.
            if (buffer.Length + read > MaxBodyBytes)
            {
                return TooLarge();
            }

            buffer.Write(chunk, 0, read);
        }

        StatuslinePayload payload;
        try
        {
            // Rewind after buffering, or the parser would start at the end and see no input.
            buffer.Position = 0;
            using var root = await JsonDocument.ParseAsync(buffer, cancellationToken: ct);
            // Valid JSON that is an array or a scalar gets the same 400 as malformed JSON.
            if (root.RootElement.ValueKind != JsonValueKind.Object)
            {
                return InvalidBody();
            }

            payload = StatuslinePayload.Parse(root.RootElement);
        }
        catch (JsonException)
        {
            return InvalidBody();
        }

        // Something stored answers 204; nothing stored answers 202.
        var outcome = await service.IngestAsync(payload, ct);
        return outcome.Stored > 0
            ? TypedResults.NoContent()
            : TypedResults.Accepted((string?)null);
    }

    private static bool BrowserFetchSite(HttpRequest request) =>
        request.Headers.TryGetValue("Sec-Fetch-Site", out var site)
        && !string.Equals(site.ToString().Trim(), "none", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The same 413 is used for the declared-length check and the streamed check, so both paths
    /// give one answer.
    /// </summary>
    private static IResult TooLarge() => TypedResults.Problem(
        detail: $"O corpo passa de {MaxBodyBytes} bytes. Envie só transcript_path, session_id e rate_limits.",
        statusCode: StatusCodes.Status413PayloadTooLarge, title: "Corpo grande demais");

    private static IResult InvalidBody() => ApiProblems.BadRequest(
        "Corpo inválido", "O corpo deve ser um objeto JSON com transcript_path, session_id e rate_limits.");
}
