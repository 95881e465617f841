using System.Reflection;

namespace TokensUsage.Probe.Features.Common;

/// <summary>Static probe identity: version (assembly informational string) and process start time.</summary>
internal sealed class ProbeInfo
{
    public ProbeInfo(TimeProvider clock)
    {
        // Falls back to "0.0.0" when the assembly carries no informational version attribute.
        Version = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0";
        // Captured once at construction in UTC, so the value stays fixed for the lifetime of this
        // instance.
        StartedAt = clock.GetUtcNow();
    }

    public string Version { get; }

    public DateTimeOffset StartedAt { get; }
}
