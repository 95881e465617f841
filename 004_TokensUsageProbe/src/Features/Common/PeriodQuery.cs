/*
 * Binds the query window and holds the helpers that endpoints return errors and paging values
 * through. ApiProblems builds 400, 404 and 409 problem responses from a title and detail. The
 * TryParse helpers use the try pattern: on false the caller returns the out error, and on true the
 * value is ready and error is null.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TokensUsage.Contracts;
using TokensUsage.Core;

namespace TokensUsage.Probe.Features.Common;

/// <summary>Janela de consulta (período/intervalo).</summary>
internal sealed record PeriodQuery(
    string? Period,
    [FromQuery(Name = "from")] string? From,
    [FromQuery(Name = "to")] string? To);

/// <summary>Problemas no formato da API (Spec.md): JSON com content-type JSON, nunca HTML.</summary>
internal static class ApiProblems
{
    public static IResult BadRequest(string title, string detail)
        => TypedResults.Problem(detail: detail, statusCode: StatusCodes.Status400BadRequest, title: title);

    public static IResult NotFound(string title, string detail)
        => TypedResults.Problem(detail: detail, statusCode: StatusCodes.Status404NotFound, title: title);

    public static IResult Conflict(string title, string detail)
        => TypedResults.Problem(detail: detail, statusCode: StatusCodes.Status409Conflict, title: title);

    /// <summary>Lê <c>limit</c>: ausente → <paramref name="fallback"/>; fora de 1..200 → 400 com problema.</summary>
    public static bool TryParseLimit(string? text, int fallback, out int limit, out IResult? error)
    {
        error = null;
        limit = fallback;
        // Missing, empty or whitespace-only text keeps the fallback, so no limit with a fallback
        // of 50 gives 50.
        if (string.IsNullOrWhiteSpace(text)) return true;
        // NumberStyles.Integer accepts surrounding spaces and a leading sign, so " +20 " gives 20,
        // while "0", "201", "abc" or a value too large for int all produce the 400.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit is < 1 or > 200)
        {
            error = BadRequest("Limite inválido", "'limit' deve ser um inteiro de 1 a 200.");
            return false;
        }
        return true;
    }

    public static bool TryParseOffset(string? text, out int offset, out IResult? error)
    {
        error = null;
        offset = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // Offset has no upper bound; only non-numeric, overflowing or negative input such as "-1"
        // is rejected.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out offset) || offset < 0)
        {
            error = BadRequest("Deslocamento inválido", "'offset' deve ser um inteiro maior ou igual a 0.");
            return false;
        }
        return true;
    }
}
