/*
 * Runs the built Probe as a child process and gives tests an HttpClient aimed at its loopback
 * port. Launch builds the command line and environment and starts the process, and stdout and
 * stderr lines flow through Append into one shared buffer. StartAsync adds polling of api/health
 * through Until and disposes the process if it exits or never answers. DisposeAsync kills a
 * still-running process tree, then releases the process and the client. NewDirectory and Until are
 * static helpers that the other test classes use too.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TokensUsage.Probe.Tests.Infrastructure;

/// <summary>
/// The Probe run as a user runs it: its own process from the built TokensUsage.Probe.dll, on a
/// loopback port, with its data directory (<c>TokensUsage:DataDirectory</c>) and the home the
/// adapters read (<c>TOKENSUSAGE_HOME_DIR</c>) set to temporary folders.
/// </summary>
public sealed class ProbeProcess : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// The output and error handlers may run on other threads, so every read and write of this
    /// buffer takes a lock on it.
    /// </summary>
    private readonly StringBuilder _output = new();

    private ProbeProcess(Process process, string home, int port)
    {
        _process = process;
        Home = home;
        // The trailing slash in the base address lets relative paths such as "api/health" append
        // to it, and each request is bounded to 30 s.
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public string Home { get; }

    public HttpClient Client { get; }

    /// <summary>What the process wrote to stdout and stderr so far.</summary>
    public string Output
    {
        get { lock (_output) { return _output.ToString(); } }
    }

    /// <summary>Starts the process without waiting for it to answer.</summary>
    public static ProbeProcess Launch(string dataDirectory, string home, int? port = null)
    {
        // Without an explicit port, one that the OS reported free a moment ago is used.
        int chosen = port ?? FreePort();
        // The host named by DOTNET_HOST_PATH is used when that variable is set, otherwise "dotnet"
        // from the PATH; redirecting output requires UseShellExecute to be false.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each entry as one argument, so paths containing spaces need no
        // quoting.
        foreach (string argument in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "TokensUsage.Probe.dll"),
            "--urls", $"http://127.0.0.1:{chosen}",
            "--TokensUsage:DataDirectory", dataDirectory,
        })
        {
            start.ArgumentList.Add(argument);
        }

        // The home the adapters read is pointed at the test's temporary folder.
        start.Environment["TOKENSUSAGE_HOME_DIR"] = home;
        // Both environment names are forced so settings from the runner's own environment cannot
        // switch the process to another environment.
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        start.Environment["DOTNET_ENVIRONMENT"] = "Production";
        // These are removed from the inherited environment, so variables on the runner cannot
        // redirect the run away from the temporary home or override the --urls binding.
        foreach (string variable in new[] { "CLAUDE_CONFIG_DIR", "CODEX_HOME", "PI_CODING_AGENT_DIR", "ASPNETCORE_URLS" })
        {
            start.Environment.Remove(variable);
        }

        var process = new Process { StartInfo = start };
        // The wrapper exists before Start, so the handlers have a target for the first line of
        // output.
        var probe = new ProbeProcess(process, home, chosen);
        process.OutputDataReceived += (_, e) => probe.Append(e.Data);
        process.ErrorDataReceived += (_, e) => probe.Append(e.Data);
        process.Start();
        // Asynchronous reading must begin after Start and keeps the redirected pipes drained while
        // the process runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return probe;
    }

    /// <summary>Starts the process and waits until <c>api/health</c> answers.</summary>
    public static async Task<ProbeProcess> StartAsync(string dataDirectory, string home)
    {
        ProbeProcess probe = Launch(dataDirectory, home);
        try
        {
            await Until(async () =>
            {
                // The exit check comes first, so a crashed start fails at once with its exit code
                // and captured output instead of waiting out the 60 s.
                if (probe._process.HasExited)
                {
                    throw new InvalidOperationException($"The probe exited with {probe._process.ExitCode}:\n{probe.Output}");
                }

                try
                {
                    return (await probe.Client.GetAsync("api/health")).IsSuccessStatusCode;
                }
                catch (HttpRequestException)
                {
                    // A refused connection while the server is still starting counts as not ready
                    // yet.
                    return false;
                }
            }, "the probe to answer api/health");
            return probe;
        }
        catch
        {
            // A failed or timed-out start is killed and disposed before the exception is rethrown
            // unchanged.
            await probe.DisposeAsync();
            throw;
        }
    }

    /// <summary>Waits for the process to exit by itself and returns its exit code.</summary>
    public async Task<int> WaitForExitAsync(TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        // On timeout this throws an OperationCanceledException and leaves the process running for
        // DisposeAsync to kill.
        await _process.WaitForExitAsync(cancellation.Token);
        return _process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            // Killing the whole tree also ends any child the process started, and the wait makes
            // sure it is gone before Dispose.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }

        _process.Dispose();
        Client.Dispose();
    }

    private static int FreePort()
    {
        // Binding port 0 makes the OS assign a free port, which is read and then released for the
        // probe to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewDirectory(string name)
    {
        // Folders sit under tokensusage-tests in the temp path, named like "data-" followed by 32
        // hex digits from the Guid's N format.
        string path = Path.Combine(Path.GetTempPath(), "tokensusage-tests", $"{name}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Polls <paramref name="condition"/> until it holds, failing after <paramref name="timeout"/> (60 s by default).</summary>
    public static async Task Until(Func<Task<bool>> condition, string what, TimeSpan? timeout = null)
    {
        // The condition runs before the deadline is checked, so a condition already true returns
        // at once, and an exception it throws ends the wait.
        DateTime deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(60));
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Timed out waiting for {what}.");
            }

            // At 200 ms per poll, the 60 s default allows about 300 checks.
            await Task.Delay(200);
        }
    }

    private void Append(string? line)
    {
        // A null line marks the end of a stream and is skipped.
        if (line is not null)
        {
            lock (_output) { _output.AppendLine(line); }
        }
    }
}
