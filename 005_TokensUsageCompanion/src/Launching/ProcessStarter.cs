using System.ComponentModel;
using System.Diagnostics;

namespace TokensUsage.Companion.Launching;

/// <summary>Starts real processes through <see cref="Process"/>.</summary>
public sealed class ProcessStarter : IProcessStarter
{
    public bool Start(ProcessStartInfo startInfo)
    {
        try
        {
            using var process = Process.Start(startInfo);
            return process is not null || startInfo.UseShellExecute;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Cancelling stops the wait only; the process keeps running.</summary>
    public async Task<int?> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return null;
        }

        if (process is null)
        {
            return null;
        }

        using (process)
        {
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode;
        }
    }
}
