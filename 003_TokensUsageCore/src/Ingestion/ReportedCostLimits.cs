namespace TokensUsage.Core.Ingestion;

/// <summary>Shared bounds for reported provider costs across ingestion, storage, and reports.</summary>
public static class ReportedCostLimits
{
    /// <summary>Maximum accepted reported cost per usage event in USD.</summary>
    public const decimal MaximumUsd = 1_000_000m;
}
