using System.Diagnostics;
using TokensUsage.Companion.Logging;

namespace TokensUsage.Companion.Launching;

/// <summary>
/// Starts the probe's executable and reads the outcome from its exit code: a probe still running
/// after <see cref="SettleTime"/> has started; exit 12 means another instance already runs; 10
/// (port in use, recorded in <c>last-start-error.json</c> in its data directory) and 11 (start
/// failed) are failures.
/// </summary>
public sealed class ProbeLauncher(ProbeLocation? probe, IProcessStarter starter, ICompanionLog log) : IProbeLauncher
{
    public const int PortInUse = 10;
    public const int AlreadyRunning = 12;

    /// <summary>How long a fresh probe is watched for an early exit.</summary>
    public static TimeSpan SettleTime { get; set; } = TimeSpan.FromSeconds(5);

    public async Task<LaunchResult> StartAsync(CancellationToken cancellationToken)
    {
        if (probe is null)
        {
            log.Warn("The probe was not found next to the companion nor in 004_TokensUsageProbe/src/bin; build it first (dotnet build TokensUsage.slnx)");
            return LaunchResult.NotSupported;
        }

        var startInfo = new ProcessStartInfo(probe.FileName, probe.Arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = probe.Directory,
        };

        using var settle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        settle.CancelAfter(SettleTime);
        int? exitCode;
        try
        {
            exitCode = await starter.RunAsync(startInfo, settle.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            log.Info($"Probe started from {probe.Directory}");
            return LaunchResult.Started;
        }

        switch (exitCode)
        {
            case AlreadyRunning:
                log.Info("The probe is already running for this data directory");
                return LaunchResult.Started;
            case PortInUse:
                log.Warn("The probe could not listen: its port is in use (see last-start-error.json in its data directory)");
                return LaunchResult.Failed;
            default:
                log.Warn($"The probe failed to start (exit code {exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"})");
                return LaunchResult.Failed;
        }
    }
}

/// <summary>How to start the probe: the program, its arguments and its folder.</summary>
public sealed record ProbeLocation(string FileName, IReadOnlyList<string> Arguments, string Directory);
