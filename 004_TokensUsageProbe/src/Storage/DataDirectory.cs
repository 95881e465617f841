using Microsoft.Extensions.Configuration;

namespace TokensUsage.Probe.Storage;

/// <summary>
/// Where the database lives.
/// </summary>
public static class DataDirectory
{
    public const string ConfigurationKey = "TokensUsage:DataDirectory";

    public const string DatabaseFileName = "tokens-usage.db";

    /// <summary>
    /// Resolves the directory, giving a configured value priority.
    ///
    /// Only a DIRECTORY is configurable, never the file name: the database is found by combining the
    /// directory with the fixed file name.
    /// </summary>
    public static string Resolve(IConfiguration configuration)
    {
        string? configured = configuration[ConfigurationKey];
        // Empty or whitespace-only values fall through to the platform default rather than
        // resolving to the working directory.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A relative value is made absolute against the process working directory, so the
            // stored location does not shift if that directory changes later.
            return Path.GetFullPath(configured!);
        }

        return ResolveDefault();
    }

    /// <summary>
    /// The platform default, ignoring configuration.
    /// </summary>
    public static string ResolveDefault()
    {
        // macOS is checked first; every other platform, Windows and Linux included, uses the local
        // application data folder.
        if (OperatingSystem.IsMacOS())
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Application Support", "TokensUsage");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TokensUsage");
    }

    public static string DatabasePath(string directory) => Path.Combine(directory, DatabaseFileName);
}
