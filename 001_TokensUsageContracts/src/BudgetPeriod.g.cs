namespace TokensUsage.Contracts;

public enum BudgetPeriod
{
  Daily,
  Monthly,
}
