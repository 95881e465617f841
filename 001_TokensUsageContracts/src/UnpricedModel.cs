namespace TokensUsage.Contracts;

/// <summary>
/// A usage row whose (normalized model, provider) had no effective ModelRate.
/// </summary>
/// <param name="Model">Normalized model id.</param>
/// <param name="Requests">Request count seen.</param>
/// <param name="LastSeenAt">Last observed timestamp.</param>
/// <param name="Provider">Provider id when known; null otherwise.</param>
public sealed record UnpricedModel(
    string Model,
    int Requests,
    DateTimeOffset LastSeenAt,
    string? Provider = null);
