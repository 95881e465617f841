namespace TokensUsage.Contracts;

public sealed record ProjectListResponse(IReadOnlyList<ProjectItem> Items);
