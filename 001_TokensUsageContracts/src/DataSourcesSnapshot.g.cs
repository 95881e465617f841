namespace TokensUsage.Contracts;

public enum DataSourceTool
{
  ClaudeCode,
  Pi,
  Codex,
}
