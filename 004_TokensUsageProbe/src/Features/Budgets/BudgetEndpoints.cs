/*
 * Maps the budget list, upsert and delete routes. Upsert validates scope, period and limit,
 * requires a normalized project path for project budgets, converts the dollar limit to
 * nanodollars, and returns the stored budget evaluated for today.
 */
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Budgets;

/// <summary>GET, upsert (POST) and DELETE of budgets; limits are stored in nanodollars.</summary>
internal static class BudgetEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/budgets", ListAsync);
        app.MapPost("api/budgets", UpsertAsync);
        app.MapDelete("api/budgets/{id}", DeleteAsync);
    }

    /// <summary>
    /// The project path as the budget queries compare it: trailing separators of both kinds
    /// dropped, like the <c>rtrim(project_path, '/\')</c> on the stored side.
    /// </summary>
    public static string NormalizePath(string path) => path.TrimEnd('/', '\\');

    private static async Task<IResult> ListAsync(BudgetService budgets, CancellationToken ct)
        => TypedResults.Ok(new BudgetListResponse(await budgets.ListAsync(budgets.Today, ct)));

    private static async Task<IResult> UpsertAsync(
        BudgetUpsertRequest? request, UsageRepository repository, BudgetService budgets, CancellationToken ct)
    {
        // Enum.IsDefined also refuses numeric values that name no enum member, which JSON binding
        // would otherwise let through.
        if (request is null || !Enum.IsDefined(request.Scope) || !Enum.IsDefined(request.Period))
            return ApiProblems.BadRequest("Orçamento inválido", "Informe scope, period e limitUsd.");
        // Positive and inside the stored range (limit_nanos > 0, as the table checks).
        if (request.LimitUsd < 0.000000001m || request.LimitUsd > 9_000_000_000m)
            return ApiProblems.BadRequest("Limite inválido", "'limitUsd' deve ser um valor positivo em dólares.");
        string? projectPath = null;
        if (request.Scope == BudgetScope.Project)
        {
            // A blank path and a path made only of separators (for example "/") both end up as "",
            // which the next check refuses.
            projectPath = string.IsNullOrWhiteSpace(request.ProjectPath) ? "" : NormalizePath(request.ProjectPath);
            if (projectPath.Length == 0)
                return ApiProblems.BadRequest("Projeto obrigatório", "Um orçamento de projeto precisa de 'projectPath'.");
        }

        // The bounds checked above are one nanodollar and 9e9 USD, which is 9e18 nanodollars and
        // stays below long.MaxValue (about 9.22e18), so the cast cannot overflow.
        var budget = await repository.UpsertBudgetAsync(
            request.Scope == BudgetScope.Project ? BudgetScopes.Project : BudgetScopes.Global,
            projectPath,
            request.Period == BudgetPeriod.Monthly ? BudgetPeriods.Monthly : BudgetPeriods.Daily,
            (long)(Money.RoundToNanos(request.LimitUsd) * Money.NanosPerUsd),
            ct);
        return TypedResults.Ok(await budgets.ToItemAsync(budget, budgets.Today, ct));
    }

    /// <summary>
    /// A false result from the repository (no row with that id) becomes 404.
    /// </summary>
    private static async Task<IResult> DeleteAsync(long id, UsageRepository repository, CancellationToken ct)
        => await repository.DeleteBudgetAsync(id, ct)
            ? TypedResults.NoContent()
            : ApiProblems.NotFound("Orçamento não encontrado", $"Não há orçamento com id {id}.");
}
