using System.Text.Json;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// The Claude configuration folder the collector reads, and how it was decided.
/// <see cref="ConfigDirVariable"/> replaces the default home folder wholesale,
/// exactly as it does for Claude Code itself, so every consumer below must go
/// through this type rather than assuming <c>~/.claude</c>.
/// </summary>
public sealed record ClaudeRoot(string RootPath, bool UsesClaudeConfigDir)
{
    /// <summary>The override, read from the process environment at startup.</summary>
    public const string ConfigDirVariable = "CLAUDE_CONFIG_DIR";

    /// <summary>
    /// Resolves the root from the environment: the override, resolved into a
    /// normalised absolute path, or else <c>~/.claude</c>.
    /// </summary>
    public static ClaudeRoot Resolve(IClaudeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        var configured = environment.GetVariable(ConfigDirVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Only a non-blank override counts; whitespace-only falls back to the default folder.
            return new ClaudeRoot(NormalizeConfigDir(configured, environment.GetHomeDirectory()), UsesClaudeConfigDir: true);
        }
        return new ClaudeRoot(Path.GetFullPath(Path.Combine(environment.GetHomeDirectory(), ".claude")), UsesClaudeConfigDir: false);
    }

    /// <summary>
    /// Normalises a configured root: a relative value resolves against the
    /// home directory before the absolute path is normalised.
    /// </summary>
    public static string NormalizeConfigDir(string configured, string homeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configured);
        var trimmed = configured.Trim();
        // Trimmed first, so surrounding spaces in the variable neither make a path relative nor
        // end up in the folder name.
        var absolute = Path.IsPathFullyQualified(trimmed)
            ? trimmed
            : Path.GetFullPath(trimmed, Path.GetFullPath(homeDirectory));
        return RootPathGuard.Normalize(absolute);
    }

    public string ProjectsPath => Path.Combine(RootPath, "projects");

    public string SettingsPath => Path.Combine(RootPath, "settings.json");

    /// <summary>
    /// How long Claude Code keeps its local history, in days, read from the
    /// root's settings file; <c>null</c> when the file is absent, unreadable,
    /// malformed, or holds no whole number.
    /// </summary>
    public int? ReadCleanupPeriodDays()
    {
        try
        {
            // Shares read, write and delete so an editor saving the file at the same moment does
            // not block, and is not blocked by, this read.
            using var stream = new FileStream(SettingsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(stream);
            // A fractional or out-of-range number fails TryGetInt32 and yields null rather than a
            // rounded value.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("cleanupPeriodDays", out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var days)
                ? days
                : null;
        }
        // Absent, unreadable or malformed: no length.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
