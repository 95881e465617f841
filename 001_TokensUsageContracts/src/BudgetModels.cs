/*
 * Immutable budget data shapes: one budget with its spending state and period dates, a list
 * wrapper for several, and the request that creates or updates one.
 */
namespace TokensUsage.Contracts;

public sealed record BudgetItem(
    long Id,
    BudgetScope Scope,
    string ProjectPath,
    string ProjectName,
    BudgetPeriod Period,
    decimal LimitUsd,
    decimal SpentUsd,
    decimal Ratio,
    BudgetLevel Level,
    DateOnly PeriodStart,
    DateOnly PeriodEnd,
    DateOnly? ExceededOn);

public sealed record BudgetListResponse(IReadOnlyList<BudgetItem> Items);

public sealed record BudgetUpsertRequest(
    BudgetScope Scope,
    string ProjectPath,
    BudgetPeriod Period,
    decimal LimitUsd);
