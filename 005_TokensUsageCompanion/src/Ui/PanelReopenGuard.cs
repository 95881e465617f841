namespace TokensUsage.Companion.Ui;

/// <summary>
/// Keeps the tray click that closed the panel (by taking its focus away) from opening it again
/// at once. Times are <see cref="Environment.TickCount64"/> milliseconds.
/// </summary>
public sealed class PanelReopenGuard
{
    /// <summary>How long after a close a toggle is ignored.</summary>
    public const long BlockMilliseconds = 400;

    private long? _closedAt;

    public void MarkClosed(long now) => _closedAt = now;

    /// <summary>True within <see cref="BlockMilliseconds"/> after the last close; never before any close.</summary>
    public bool Blocks(long now) => _closedAt is { } closed && now - closed < BlockMilliseconds;
}
