namespace TokensUsage.Contracts;

public enum BudgetScope
{
  Global,
  Project,
}
