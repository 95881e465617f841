namespace TokensUsage.Probe.Hosting;

/// <summary>
/// Documented process exit codes. A launcher distinguishes "already running" from "port taken"
/// from "failed to start" by these, never by scraping stderr.
/// </summary>
public static class ProbeExitCodes
{
    /// <summary>Clean exit.</summary>
    public const int Ok = 0;

    /// <summary>The fixed loopback port already has a listener that is not this probe.</summary>
    public const int PortInUse = 10;

    /// <summary>The host failed to start.</summary>
    public const int StartFailed = 11;

    /// <summary>Another instance holds this user's single-instance mutex.</summary>
    public const int AlreadyRunning = 12;
}
