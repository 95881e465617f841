namespace TokensUsage.Probe.Storage;

/// <summary>The stored vocabulary of a budget's period.</summary>
/// <remarks>
/// Lower-case words rather than the C# members, so the column reads naturally.
/// </remarks>
public static class BudgetPeriods
{
    /// <summary>The budget resets each UTC calendar day.</summary>
    public const string Daily = "daily";

    /// <summary>The budget resets each UTC calendar month.</summary>
    public const string Monthly = "monthly";
}
