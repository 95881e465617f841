namespace TokensUsage.Contracts;

public enum BudgetLevel
{
  Ok,
  Warning,
  Exceeded,
}
