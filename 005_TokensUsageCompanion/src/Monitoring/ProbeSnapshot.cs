using TokensUsage.Contracts;

namespace TokensUsage.Companion.Monitoring;

/// <summary>
/// One published poll result. <see cref="Pending"/> is true until the monitor has resolved the
/// probe's state (a round answered, or the rounds needed to confirm Down failed); the view shows
/// it as "Checking".
/// </summary>
public sealed record ProbeSnapshot(
    ProbeState State,
    bool Pending,
    CollectionStatusResponse? Status,
    IReadOnlyList<AttentionReason> Reasons,
    int LaunchAttempts,
    bool LaunchGaveUp)
{
    /// <summary>Before the first round: the placeholder Down, not yet resolved.</summary>
    public static ProbeSnapshot Initial { get; } =
        new(ProbeState.Down, Pending: true, null, Array.Empty<AttentionReason>(), 0, false);

    /// <summary>A confirmed Down, not the initial placeholder.</summary>
    public bool IsDown => State == ProbeState.Down && !Pending;
}
