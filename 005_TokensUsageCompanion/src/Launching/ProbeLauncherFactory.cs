using TokensUsage.Companion.Configuration;

namespace TokensUsage.Companion.Launching;

/// <summary>
/// Builds the launcher for this platform around the probe built from this repository: first next
/// to the companion, then in <c>004_TokensUsageProbe/src/bin/&lt;Configuration&gt;/net10.0/</c>
/// of the repository the companion runs from.
/// </summary>
public static class ProbeLauncherFactory
{
    private const string ProbeName = "TokensUsage.Probe";

    public static IProbeLauncher Create() =>
        new ProbeLauncher(Locate(AppContext.BaseDirectory, CurrentPlatform()), new ProcessStarter(), CompanionApp.Log);

    public static CompanionPlatform CurrentPlatform() =>
        OperatingSystem.IsWindows() ? CompanionPlatform.Windows
        : OperatingSystem.IsMacOS() ? CompanionPlatform.MacOS
        : CompanionPlatform.Linux;

    /// <summary>The probe to start, or null when none is built.</summary>
    public static ProbeLocation? Locate(string companionDirectory, CompanionPlatform platform)
    {
        var found = Find(companionDirectory, platform);
        if (found is not null)
        {
            return found;
        }

        // Up from bin/<Configuration>/net10.0 to the repository root.
        for (var dir = new DirectoryInfo(companionDirectory); dir is not null; dir = dir.Parent)
        {
            var bin = Path.Combine(dir.FullName, "004_TokensUsageProbe", "src", "bin");
            if (!Directory.Exists(bin))
            {
                continue;
            }

            // The most recently built configuration wins.
            return Directory.GetDirectories(bin)
                .Select(configuration => Path.Combine(configuration, "net10.0"))
                .Select(candidate => Find(candidate, platform))
                .OfType<ProbeLocation>()
                .OrderByDescending(probe => File.GetLastWriteTimeUtc(Path.Combine(probe.Directory, ProbeName + ".dll")))
                .FirstOrDefault();
        }

        return null;
    }

    private static ProbeLocation? Find(string directory, CompanionPlatform platform)
    {
        var dll = Path.Combine(directory, ProbeName + ".dll");
        if (!File.Exists(dll))
        {
            return null;
        }

        var apphost = Path.Combine(directory, platform == CompanionPlatform.Windows ? ProbeName + ".exe" : ProbeName);
        return File.Exists(apphost)
            ? new ProbeLocation(apphost, [], directory)
            : new ProbeLocation(DotnetHost(), [dll], directory);
    }

    private static string DotnetHost() =>
        Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host ? host : "dotnet";
}
