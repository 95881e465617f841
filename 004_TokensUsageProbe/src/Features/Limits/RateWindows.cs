namespace TokensUsage.Probe.Features.Limits;

/// <summary>
/// One block: a half-open [StartMs, EndMs) window.
/// </summary>
internal readonly record struct BlockWindow(long StartMs, long EndMs);

/// <summary>
/// Groups usage events into windows of one fixed 5h length, oldest to newest — an event opens
/// a new window once at least <see cref="LengthMs"/> has passed since the current window
/// opened. Only events at or before <c>now</c> are grouped.
/// </summary>
internal static class FiveHourBlocks
{
    /// <summary>The fixed block length: five hours in ms.</summary>
    public const long LengthMs = 5L * 3600 * 1000;

    /// <summary>
    /// True when two consecutive ascending instants are at least <see cref="LengthMs"/> apart.
    /// </summary>
    public static bool HasGap(IReadOnlyList<long> orderedMs)
    {
        // The input must already be in ascending order. Lists with fewer than two items never
        // report a gap.
        for (var i = 1; i < orderedMs.Count; i++)
        {
            // A gap of exactly five hours counts as a gap, which matches the rule that a new
            // window opens once the current one has ended.
            if (orderedMs[i] - orderedMs[i - 1] >= LengthMs)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The active block: the newest window of the grouping, when <c>now</c> falls before its end;
    /// otherwise null.
    /// </summary>
    public static BlockWindow? Active(IEnumerable<long> timestampsMs, long nowMs)
    {
        // Future-dated rows are left out: a block only opens on an event at or before now.
        var ordered = new SortedSet<long>(timestampsMs.Where(t => t <= nowMs));
        BlockWindow? last = null;
        foreach (var t in ordered)
        {
            // An event opens a new window once the current one has ended.
            if (last is not { } window || (t <= nowMs && t >= window.EndMs))
            {
                // A window runs for five hours from its opening event, not from the end of the
                // previous window. Events at 0h, 4h and 6h give windows starting at 0h and 6h.
                last = new BlockWindow(t, t + LengthMs);
            }
        }

        // The window's end is exclusive, so when now equals EndMs the block is no longer active.
        return last is { } newest && nowMs < newest.EndMs ? newest : null;
    }
}
