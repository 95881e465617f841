using Microsoft.Extensions.Configuration;
using TokensUsage.Contracts;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Statusline;

/// <summary>
/// Describes the statusline companion, two-factor: script (deployed beside the app, one per platform)
/// plus config file (tokens, kept in the data directory — <see cref="DataDirectory.Resolve"/>).
/// Probe does NOT edit the Claude Code user settings; the status endpoint returns the command to
/// paste and the panel shows it for copying (Context/statusline.md).
/// </summary>
internal sealed class StatuslineSetup(IConfiguration configuration, RateLimitRepository limits)
{
    /// <summary>Where deploy/ scripts are deployed, under AppContext.BaseDirectory.</summary>
    public const string ScriptFolder = "statusline";

    /// <summary>The per-user token file, under the data directory.</summary>
    public const string ConfigFileName = "statusline.conf";

    /// <summary>The deployed script name for the running OS (same value in both config and command).</summary>
    public static string ScriptFileName => OperatingSystem.IsWindows() ? "statusline.ps1" : "statusline.sh";

    /// <summary>
    /// Reports whether the companion is installed and what to register with Claude Code.
    /// Read-only: reserves no token (that happens when the user applies the snippet — a GET with
    /// side effects would let any reachable page manufacture a match-everything token).
    /// </summary>
    public async Task<StatuslineStatus> GetStatusAsync(int port, CancellationToken ct)
    {
        // The script is looked for beside the binaries, so a missing deploy shows as not installed
        // rather than failing.
        var scriptPath = Path.Combine(AppContext.BaseDirectory, ScriptFolder, ScriptFileName);
        var configPath = Path.Combine(DataDirectory.Resolve(configuration), ConfigFileName);
        // The command uses the running OS's form, so a status read on one platform is not valid
        // for pasting on another.
        var command = BuildCommand(OperatingSystem.IsWindows(), scriptPath, port, configPath);
        // The config path is reported in the same slash form the Windows command embeds, so panel
        // and command agree.
        var config = Slashes(configPath);
        var installed = File.Exists(scriptPath);
        // Null here when no reading has ever been stored, letting the panel tell "installed but
        // silent" apart.
        var lastObserved = await limits.GetLastObservedAsync(ct);
        return new StatuslineStatus(command, config, installed, lastObserved);
    }

    /// <summary>
    /// The registration line, shown verbatim in the panel. Windows quotes with <c>\"</c> — not
    /// backslash-escaping, which Claude Code drops on Windows (the shell interpreter strips the
    /// backslashes; the path gets split at the space instead).
    /// </summary>
    internal static string BuildCommand(bool windows, string scriptPath, int port, string configPath) =>
        windows
            ? $"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{Slashes(scriptPath)}\" -Port {port} -Config \"{Slashes(configPath)}\""
            : $"sh \"{scriptPath}\" {port} \"{configPath}\""; // parameter expansion is shell-relative — stays POSIX-separated on every OS

    /// <summary>Forward slashes on Windows too: PowerShell accepts them, and they avoid JSON/shell escaping.</summary>
    private static string Slashes(string path) => OperatingSystem.IsWindows() ? path.Replace('\\', '/') : path;
}
