/*
 * Declares an asynchronous, cancellable way to start the probe that reports a LaunchResult.
 */
namespace TokensUsage.Companion.Launching;

public interface IProbeLauncher
{
    Task<LaunchResult> StartAsync(CancellationToken cancellationToken);
}
