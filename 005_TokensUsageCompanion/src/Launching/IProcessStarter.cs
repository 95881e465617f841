/*
 * Wraps process launching so that Start returns a bool and RunAsync returns a nullable int.
 */
using System.Diagnostics;

namespace TokensUsage.Companion.Launching;

public interface IProcessStarter
{
    bool Start(ProcessStartInfo startInfo);

    Task<int?> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken);
}
