namespace TokensUsage.Core.Ingestion;

/// <summary>Outcome of interpreting one JSONL line.</summary>
public enum ParseOutcome
{
    /// <summary>The line contained an assistant usage record.</summary>
    Usage,
    /// <summary>The line was valid JSON but not usage, or its usage was intentionally skipped.</summary>
    Ignored,
    /// <summary>The line was invalid JSON or contained unsafe values.</summary>
    Malformed
}

/// <summary>Immutable result of one line interpretation; a normal but malformed line is not an exception.</summary>
public sealed record ParseResult
{
    /// <summary>
    /// Only the factories call this, so an event is present exactly when Outcome is Usage.
    /// </summary>
    private ParseResult(ParseOutcome outcome, UsageEvent? usageEvent, string? reason)
    {
        Outcome = outcome;
        Event = usageEvent;
        // Reason is null for usage results and a fixed snake_case code for every other outcome.
        Reason = reason;
    }

    /// <summary>Gets the parse outcome.</summary>
    public ParseOutcome Outcome { get; }

    /// <summary>Gets the usage event when one was produced.</summary>
    public UsageEvent? Event { get; }

    /// <summary>Gets a stable diagnostic reason for skipped or malformed lines.</summary>
    public string? Reason { get; }

    /// <summary>Creates a usage result.</summary>
    public static ParseResult FromUsage(UsageEvent usageEvent) => new(ParseOutcome.Usage, usageEvent, null);

    /// <summary>Creates an ignored result.</summary>
    public static ParseResult FromIgnored(string reason) => new(ParseOutcome.Ignored, null, reason);

    /// <summary>Creates a malformed result.</summary>
    public static ParseResult FromMalformed(string reason) => new(ParseOutcome.Malformed, null, reason);
}
