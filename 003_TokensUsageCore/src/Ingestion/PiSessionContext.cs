namespace TokensUsage.Core.Ingestion;

/// <summary>Coarse metadata taken from a Pi session file header. No conversation content is represented.</summary>
public sealed record PiSessionContext(string? SessionId, string? Cwd)
{
    /// <summary>Session context used when a file has no parseable header.</summary>
    public static PiSessionContext Unknown { get; } = new(null, null);
}
