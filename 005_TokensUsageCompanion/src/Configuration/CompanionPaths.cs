namespace TokensUsage.Companion.Configuration;

/// <summary>Where the companion keeps its files.</summary>
public static class CompanionPaths
{
    /// <summary>
    /// The current user's companion folder, which holds <c>companion.log</c> and
    /// <c>companion.json</c>: <c>TokensUsage/Companion</c> under the local application data folder.
    /// </summary>
    public static string CurrentDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TokensUsage",
            "Companion");
}
