namespace TokensUsage.Probe.Storage;

/// <summary>
/// The rate-limit window NAMES the identity bindings reference.
/// </summary>
public static class RateLimitWindows
{
    /// <summary>Claude Code's observed five-hour rolling window.</summary>
    public const string FiveHour = "five_hour";

    /// <summary>Claude Code's observed seven-day rolling window.</summary>
    public const string SevenDay = "seven_day";
}
