using TokensUsage.Contracts;
using TokensUsage.Core.Ingestion;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Pi coding agent usage source: session logs under <c>sessions</c> of the agent folder
/// (<c>~/.pi/agent</c>, or the folder <c>PI_CODING_AGENT_DIR</c> names). Each file starts with a
/// session header whose id and working folder every usage line of the file carries.
/// </summary>
public sealed class PiAdapter : IUsageSourceAdapter
{
    /// <summary>Environment variable replacing the agent folder.</summary>
    public const string AgentDirVariable = "PI_CODING_AGENT_DIR";

    private const string SessionsDirectoryName = "sessions";

    public DataSourceTool Tool => DataSourceTool.Pi;
    public string EventSource => "pi-local";
    public string HistoryFilePattern => "*.jsonl";

    /// <summary>Pi has no legacy root.</summary>
    public DetectedRoot? ResolveLegacyRoot(IClaudeEnvironment environment) => null;

    /// <summary>The agent folder the variable names when set, else <c>~/.pi/agent</c>, when it holds sessions.</summary>
    public IReadOnlyList<DetectedRoot> DetectRoots(IClaudeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        try
        {
            var home = RootPathGuard.Normalize(environment.GetHomeDirectory());
            var configured = environment.GetVariable(AgentDirVariable);
            var overridden = !string.IsNullOrWhiteSpace(configured);
            var root = ClaudeRoot.NormalizeConfigDir(overridden ? configured! : Path.Combine(home, ".pi", "agent"), home);
            return RootPathGuard.Check(root, home).Problem == RootPathProblem.None && HasHistoryDirectory(root)
                ? [new DetectedRoot(root, overridden ? DataSourceOrigin.Environment : DataSourceOrigin.Detected)]
                : [];
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return [];
        }
    }

    public bool HasHistoryDirectory(string rootPath)
    {
        var history = GetHistoryDirectory(rootPath);
        return Directory.Exists(history) && !RootPathGuard.IsLinkOrUnreadable(history);
    }

    public string GetHistoryDirectory(string rootPath) => Path.Combine(rootPath, SessionsDirectoryName);

    /// <summary>A line read without its file's header, so it carries no session.</summary>
    public ParseResult ParseLine(string line, TimeProvider? clock = null) =>
        PiUsageParser.ParseLine(line, PiSessionContext.Unknown, clock ?? TimeProvider.System);

    public ValueTask<Func<string, ParseResult>> OpenFileAsync(Stream stream, TimeProvider clock, CancellationToken cancellationToken) =>
        OpenFileAsync(stream, 0, clock, cancellationToken);

    /// <summary>Reads the header on the file's first line, then parses lines in its context.</summary>
    public async ValueTask<Func<string, ParseResult>> OpenFileAsync(
        Stream stream, long startOffset, TimeProvider clock, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(clock);
        var context = PiSessionContext.Unknown;
        if (stream.CanSeek)
        {
            await foreach (var line in JsonlLineReader.ReadAsync(stream, 0, cancellationToken))
            {
                context = line.Text is null ? context : PiUsageParser.ParseHeader(line.Text) ?? context;
                break;
            }
        }
        return line => PiUsageParser.ParseLine(line, context, clock);
    }

    /// <summary>Pi keeps its sessions; no cleanup period.</summary>
    public int? ReadCleanupPeriodDays(string rootPath) => null;

    /// <summary>Named after the folder, or after <c>.pi</c> for the standard <c>~/.pi/agent</c>.</summary>
    public string DefaultLabel(string rootPath) => UsageSourceAdapters.LabelFromFolder(
        Path.GetFileName(rootPath) == "agent" ? Path.GetDirectoryName(rootPath) ?? rootPath : rootPath, "pi");
}
