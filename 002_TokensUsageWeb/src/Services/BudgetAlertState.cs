namespace TokensUsage.Web.Services;

/// <summary>Tells the sidebar's budget alert that budgets were saved or deleted.</summary>
public sealed class BudgetAlertState
{
    public event Action? Changed;

    public void NotifyChanged() => Changed?.Invoke();
}
