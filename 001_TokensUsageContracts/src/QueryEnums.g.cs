namespace TokensUsage.Contracts;

public enum PeriodPreset
{
  Today,
  Last7Days,
  Last30Days,
  MonthToDate,
  All,
}

public enum BreakdownDimension
{
  Project,
  Agent,
  Model,
  Effort,
  Speed,
  Tool,
  Day,
  ToolProject,
}

public enum RequestFlag
{
  CacheWrite1h,
  FastMode,
  HaikuOver100k,
  Estimated,
  Unpriced,
  Reference,
}

public enum ExpensiveFilter
{
  All,
  CacheWrite1h,
  FastMode,
  HaikuOver100k,
}

public enum CostStatus
{
  Priced,
  Estimated,
  Unpriced,
}
