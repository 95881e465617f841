using System.Buffers;
using TokensUsage.Contracts;
using TokensUsage.Core.Ingestion;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Codex CLI (<c>.codex</c>) usage source: session logs under <c>sessions</c> and
/// <c>archived_sessions</c>, read line by line through the Codex usage parser.
/// </summary>
public sealed class CodexAdapter : IUsageSourceAdapter
{
    /// <summary>Environment variable overriding the Codex home directory.</summary>
    public const string HomeVariable = "CODEX_HOME";

    private const string SessionsDirectoryName = "sessions";

    private const string ArchivedDirectoryName = "archived_sessions";

    /// <inheritdoc />
    public DataSourceTool Tool => DataSourceTool.Codex;

    /// <inheritdoc />
    public string EventSource => "codex-local";

    /// <inheritdoc />
    public string HistoryFilePattern => "*.jsonl";

    /// <summary>Plain and zstd-compressed session logs.</summary>
    public IReadOnlyList<string> HistoryFilePatterns { get; } = ["*.jsonl", "*.jsonl.zst"];

    /// <summary>Codex has no legacy root.</summary>
    public DetectedRoot? ResolveLegacyRoot(IClaudeEnvironment environment)
    {
        return null;
    }

    /// <summary>
    /// Codex roots: the directory <c>CODEX_HOME</c> points at (when it is set and distinct), and the
    /// standard <c>~/.codex</c>.
    /// </summary>
    public IReadOnlyList<DetectedRoot> DetectRoots(IClaudeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        var roots = new List<DetectedRoot>();

        string home;
        try
        {
            home = RootPathGuard.Normalize(environment.GetHomeDirectory());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A home directory that cannot be normalized yields no roots at all, including no
            // override, since the override is resolved relative to home.
            return roots;
        }

        var overrideValue = environment.GetVariable(HomeVariable);
        if (!string.IsNullOrWhiteSpace(overrideValue))
        {
            var normalized = TryNormalizeHome(overrideValue, home);
            if (normalized is not null && IsUsableRoot(normalized, home))
            {
                roots.Add(new DetectedRoot(normalized, DataSourceOrigin.Environment));
            }
        }

        var standard = TryNormalizeHome(Path.Combine(home, ".codex"), home);
        // The override comes first, so when it names the same folder as ~/.codex the override
        // origin is kept and no duplicate root is added.
        if (standard is not null && IsUsableRoot(standard, home)
                                 && !roots.Any(existing => DataSourcePaths.AreSame(existing.RootPath, standard)))
        {
            roots.Add(new DetectedRoot(standard, DataSourceOrigin.Detected));
        }

        return roots;
    }

    /// <inheritdoc />
    public bool HasHistoryDirectory(string rootPath)
    {
        var historyDirectories = GetHistoryDirectories(rootPath);
        var found = false;
        // Any existing history directory that is a link or unreadable rejects the whole root, even
        // when the other directory is fine.
        foreach (var directory in historyDirectories)
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            if (RootPathGuard.IsLinkOrUnreadable(directory))
            {
                return false;
            }

            found = true;
        }

        // True only when at least one of sessions or archived_sessions exists.
        return found;
    }

    /// <inheritdoc />
    public string GetHistoryDirectory(string rootPath)
    {
        return Path.Combine(rootPath, SessionsDirectoryName);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetHistoryDirectories(string rootPath)
    {
        return
        [
            Path.Combine(rootPath, SessionsDirectoryName),
            Path.Combine(rootPath, ArchivedDirectoryName),
        ];
    }

    /// <inheritdoc />
    public ParseResult ParseLine(string line, TimeProvider clock)
    {
        return new CodexUsageParser(clock).ParseLine(line);
    }

    /// <inheritdoc />
    public ValueTask<Func<string, ParseResult>> OpenFileAsync(
        Stream stream,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        return OpenFileAsync(stream, 0, clock, cancellationToken);
    }

    /// <inheritdoc />
    public async ValueTask<Func<string, ParseResult>> OpenFileAsync(
        Stream stream,
        long startOffset,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);

        var parser = new CodexUsageParser(clock);
        // Offset zero skips the replay entirely and does not require a seekable stream.
        if (startOffset > 0)
        {
            if (!stream.CanSeek)
            {
                throw new ArgumentException("Resuming from an offset needs a seekable stream.", nameof(stream));
            }

            // The whole prefix is re-read from byte zero rather than from startOffset, because
            // context records can sit anywhere before the resume point; cost grows with the
            // offset.
            await foreach (var line in JsonlLineReader.ReadAsync(stream, 0, cancellationToken, IsRelevantLineCore))
            {
                // Resume the context walk at the file start and replay the relevant records that end
                // at or before startOffset, so each parsed usage row still sees the model, session,
                // and cumulative-token context that would have been active at that byte.
                if (line.NextOffset > startOffset)
                {
                    break;
                }

                var text = line.Text;
                // Only context-bearing lines are replayed; usage rows before the offset are not
                // re-emitted, so a resume never duplicates rows already stored.
                if (text is not null && ChangesContext(text))
                {
                    parser.ObserveContext(text);
                }
            }
        }

        // The returned delegate is bound to this one parser instance, so its context is per file
        // and must not be shared across files.
        return parser.ParseLine;
    }

    /// <inheritdoc />
    public bool IsRelevantLine(ReadOnlySpan<byte> line)
    {
        return IsRelevantLineCore(line);
    }

    private static bool IsRelevantLineCore(ReadOnlySpan<byte> line)
    {
        // Lines without a JSON-object envelope pass through to the parser, which reports them.
        var trimmed = line.Trim(" \t\r"u8);
        // Anything not shaped like a single object, including blank or short lines, returns true
        // so the parser can report it as an error instead of it vanishing silently.
        if (trimmed.Length < 2 || trimmed[0] != (byte)'{' || trimmed[^1] != (byte)'}')
        {
            return true;
        }

        // Only records naming one of these kinds are passed on; the other event kinds are skipped
        // cheaply.
        return trimmed.IndexOf("session_meta"u8) >= 0
            || trimmed.IndexOf("turn_context"u8) >= 0
            || trimmed.IndexOf("token_count"u8) >= 0
            || trimmed.IndexOf("token_usage_record"u8) >= 0;
    }

    /// <summary>
    /// Narrower than the relevance filter: token_usage_record lines are usage rows, not context, so
    /// they are left out of the replay.
    /// </summary>
    private static bool ChangesContext(string text)
    {
        return text.Contains("session_meta", StringComparison.Ordinal)
               || text.Contains("turn_context", StringComparison.Ordinal)
               // Cumulative token counts are context too, so a resumed parser replays them.
               || text.Contains("token_count", StringComparison.Ordinal);
    }

    /// <summary>Codex has no cleanup setting — logs are never removed.</summary>
    public int? ReadCleanupPeriodDays(string rootPath)
    {
        return null;
    }

    /// <inheritdoc />
    public string DefaultLabel(string rootPath)
    {
        return UsageSourceAdapters.LabelFromFolder(rootPath, "codex");
    }

    private bool IsUsableRoot(string root, string home)
    {
        // A root is usable only if it passes the path guard and carries session history.
        return RootPathGuard.Check(root, home).Problem == RootPathProblem.None && HasHistoryDirectory(root);
    }

    /// <summary>
    /// Bad configured paths become null so a single malformed value drops that root rather than
    /// failing detection.
    /// </summary>
    private static string? TryNormalizeHome(string configured, string home)
    {
        try
        {
            return ClaudeRoot.NormalizeConfigDir(configured, home);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
