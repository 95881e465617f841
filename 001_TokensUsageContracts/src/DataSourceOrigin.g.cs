namespace TokensUsage.Contracts;

public enum DataSourceOrigin
{
  Environment,
  Detected,
  Manual,
}
