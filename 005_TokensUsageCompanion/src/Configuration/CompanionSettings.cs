/*
 * Holds the probe address and two startup flags, plus a ready-made default instance.
 */
namespace TokensUsage.Companion.Configuration;

public sealed record CompanionSettings(
    Uri ProbeUrl,
    bool StartWithSystem,
    bool AutoStartProbe)
{
    /// <summary>
    /// The default turns both flags on and uses CompanionConfig.DefaultProbeUrl as the probe
    /// address.
    /// </summary>
    public static CompanionSettings Default { get; } = new(
        CompanionConfig.DefaultProbeUrl,
        StartWithSystem: true,
        AutoStartProbe: true);
}
