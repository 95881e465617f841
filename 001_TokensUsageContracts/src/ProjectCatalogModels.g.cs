namespace TokensUsage.Contracts;

public sealed record ProjectItem(string Path, string Name, DateTimeOffset LastSeenAt);
