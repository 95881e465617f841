namespace TokensUsage.Probe.Storage;

/// <summary>The stored vocabulary of a budget's scope.</summary>
public static class BudgetScopes
{
    /// <summary>Every project's usage counts against the budget.</summary>
    public const string Global = "global";

    /// <summary>Only one project's usage counts against the budget.</summary>
    public const string Project = "project";
}
