/*
 * Exposes Claude Code's local data to the usage ingestion pipeline. It finds candidate data roots,
 * points each one at its "projects" history folder of JSONL files, hands line parsing and
 * cleanup-period reading to other types, and works out where a root's account file lives.
 * Detection lists the CLAUDE_CONFIG_DIR root first. It then adds home folders whose names start
 * with ".claude", in ordinal order. Duplicates are skipped, and so is any root that is missing, a
 * link, unreadable or without a history folder. ReadAccount passes the path chosen by
 * AccountFilePath to ClaudeAccountFile.Read.
 */
using System.IO;
using TokensUsage.Contracts;
using TokensUsage.Core.Ingestion;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

public sealed class ClaudeCodeAdapter : IUsageSourceAdapter
{
    private const string HistoryDirectoryName = "projects";
    private const string HomeFolderPrefix = ".claude";

    /// <summary>Arquivo com a conta da instalação, na raiz redirecionada ou no diretório pessoal.</summary>
    private const string AccountFileName = ".claude.json";

    public DataSourceTool Tool => DataSourceTool.ClaudeCode;
    public string EventSource => "claude-local";
    public string HistoryFilePattern => "*.jsonl";

    public DetectedRoot ResolveLegacyRoot(IClaudeEnvironment environment)
    {
        // Unlike DetectRoots, this checks neither existence nor the history folder. The origin is
        // Environment only when the resolution came from CLAUDE_CONFIG_DIR.
        ClaudeRoot resolved = ClaudeRoot.Resolve(environment);
        return new DetectedRoot(
            RootPathGuard.Normalize(resolved.RootPath),
            resolved.UsesClaudeConfigDir ? DataSourceOrigin.Environment : DataSourceOrigin.Detected);
    }

    public IReadOnlyList<DetectedRoot> DetectRoots(IClaudeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        List<DetectedRoot> roots = [];

        string? configured = environment.GetVariable("CLAUDE_CONFIG_DIR");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Normalized relative to home in the same way AccountFilePath does it, so the same
            // directory compares equal in both places.
            string? normalized = TryNormalizeConfigDir(configured, environment);
            if (normalized is not null && IsUsableRoot(normalized))
            {
                // A raiz da variável de ambiente vem primeiro.
                roots.Add(new DetectedRoot(normalized, DataSourceOrigin.Environment));
            }
        }

        string home;
        IReadOnlyList<string> homeEntries;
        try
        {
            home = RootPathGuard.Normalize(environment.GetHomeDirectory());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // If home cannot be normalized, the caller gets only the environment root, or an empty
            // list.
            return roots;
        }

        try
        {
            // Variantes com sufixo de conta. Um diretório inacessível é ignorado.
            homeEntries = Directory.EnumerateDirectories(home, ".claude*", new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MatchType = MatchType.Simple,
            }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return roots;
        }

        // The ordinal sort keeps the result order fixed from run to run. For example, ".claude"
        // comes before ".claude-work", which comes before ".claudeX".
        foreach (string folder in homeEntries.Order(StringComparer.Ordinal))
        {
            // O padrão da enumeração não é garantia: o prefixo é conferido por comparação ordinal.
            if (!Path.GetFileName(folder).StartsWith(HomeFolderPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            string? root = TryNormalize(folder);
            // When CLAUDE_CONFIG_DIR already names ~/.claude, that folder stays in the list once,
            // with origin Environment, and is not added again as Detected.
            if (root is not null && IsUsableRoot(root) && !roots.Any(f => DataSourcePaths.AreSame(f.RootPath, root)))
            {
                roots.Add(new DetectedRoot(root, DataSourceOrigin.Detected));
            }
        }

        return roots;
    }

    public bool HasHistoryDirectory(string rootPath)
    {
        string history = GetHistoryDirectory(rootPath);
        return Directory.Exists(history) && !RootPathGuard.IsLinkOrUnreadable(history);
    }

    public string GetHistoryDirectory(string rootPath) => Path.Combine(rootPath, HistoryDirectoryName);

    public ParseResult ParseLine(string line, TimeProvider clock) => ClaudeUsageParser.ParseLine(line, clock);

    public int? ReadCleanupPeriodDays(string rootPath) => new ClaudeRoot(rootPath, false).ReadCleanupPeriodDays();

    public string DefaultLabel(string rootPath) => UsageSourceAdapters.LabelFromFolder(rootPath, "claude");

    public AccountReadResult ReadAccount(string rootPath, IClaudeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        string? path = AccountFilePath(rootPath, environment);
        // A null path comes from a path error while resolving, and it is reported as NoFile, the
        // same as a missing file.
        return path is null
            ? new AccountReadResult(null, AccountReadStatus.NoFile, null)
            : ClaudeAccountFile.Read(path);
    }

    /// <summary>Fora de <c>~\.claude</c> o arquivo mora na própria raiz. Para <c>~\.claude</c> ele
    /// mora na raiz só quando <c>CLAUDE_CONFIG_DIR</c> aponta para ela; senão é <c>~\.claude.json</c>.</summary>
    public string? AccountFilePath(string rootPath, IClaudeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        try
        {
            string normalized = RootPathGuard.Normalize(rootPath);
            string home = RootPathGuard.Normalize(environment.GetHomeDirectory());
            // Worked cases: a root of ~/.claude-work gives ~/.claude-work/.claude.json. A root of
            // ~/.claude with no CLAUDE_CONFIG_DIR gives ~/.claude.json. A root of ~/.claude with
            // CLAUDE_CONFIG_DIR pointing at it gives ~/.claude/.claude.json.
            bool personal = DataSourcePaths.AreSame(normalized, Path.Combine(home, HomeFolderPrefix));
            if (!personal)
            {
                return Path.Combine(normalized, AccountFileName);
            }

            string? configured = environment.GetVariable("CLAUDE_CONFIG_DIR");
            // A config value that cannot be normalized counts as not redirected, so the account
            // file falls back to the home directory.
            bool redirected = !string.IsNullOrWhiteSpace(configured)
                && TryNormalizeConfigDir(configured, environment) is { } config
                && DataSourcePaths.AreSame(config, normalized);
            return redirected
                ? Path.Combine(normalized, AccountFileName)
                : Path.Combine(home, AccountFileName);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Null here makes ReadAccount answer NoFile instead of throwing.
            return null;
        }
    }

    // Uma raiz só vale se existir, não for link e tiver o diretório de histórico.
    private bool IsUsableRoot(string root) =>
        Directory.Exists(root) && !RootPathGuard.IsLinkOrUnreadable(root) && HasHistoryDirectory(root);

    private static string? TryNormalizeConfigDir(string configured, IClaudeEnvironment environment)
    {
        try
        {
            // Mesma normalização relativa-ao-home de ClaudeRoot.Resolve, para os dois lados comparados.
            return ClaudeRoot.NormalizeConfigDir(configured, environment.GetHomeDirectory());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private static string? TryNormalize(string path)
    {
        try
        {
            // Enumerated entries should be absolute, but anything relative is rejected rather than
            // resolved against the current directory.
            if (!Path.IsPathFullyQualified(path))
            {
                return null;
            }

            return RootPathGuard.Normalize(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
