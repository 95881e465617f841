using TokensUsage.Core.Ingestion;
using TokensUsage.Contracts;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// One local AI coding tool's on-disk source of token usage: where its history lives under a
/// root, what a history file holds, and how to turn its lines into usage.
/// </summary>
/// <remarks>
/// Not every tool has a quota account; the account members default to "not supported".
/// </remarks>
public interface IUsageSourceAdapter
{
    /// <summary>Which tool this adapter reads.</summary>
    DataSourceTool Tool { get; }

    /// <summary>Stable identity of this tool's events.</summary>
    string EventSource { get; }

    /// <summary>The history file name this tool writes, for example "*.jsonl".</summary>
    string HistoryFilePattern { get; }

    /// <summary>
    /// Resolves this tool's single default root under <paramref name="environment"/>, found or not.
    /// </summary>
    DetectedRoot ResolveLegacyRoot(IClaudeEnvironment environment);

    /// <summary>Every already-configured root of this tool the detector finds, however labeled.</summary>
    IReadOnlyList<DetectedRoot> DetectRoots(IClaudeEnvironment environment);

    /// <summary>
    /// Whether a directory that may be this tool's history path exists as a real local
    /// directory.
    /// </summary>
    bool HasHistoryDirectory(string rootPath);

    /// <summary>Where this tool keeps history under a root this tool asserts.</summary>
    string GetHistoryDirectory(string rootPath);

    /// <summary>One history file as a line reader, parsing each line with <see cref="ParseLine"/>.</summary>
    ValueTask<Func<string, ParseResult>> OpenFileAsync(
        Stream stream,
        TimeProvider clock,
        CancellationToken cancellationToken) =>
        ValueTask.FromResult<Func<string, ParseResult>>(line => ParseLine(line, clock));

    /// <summary>This tool's configured cleanup retention, if it has one.</summary>
    int? ReadCleanupPeriodDays(string rootPath);

    /// <summary>The policy label a newly detected root is created under, before any rename.</summary>
    string DefaultLabel(string rootPath);

    /// <summary>
    /// Parses one history line.
    /// </summary>
    ParseResult ParseLine(string line, TimeProvider? clock = null);

    /// <summary>
    /// The directories this tool writes history under.
    /// </summary>
    IReadOnlyList<string> GetHistoryDirectories(string rootPath) =>
        [ GetHistoryDirectory(rootPath) ];

    /// <summary>
    /// The history file patterns a root is watched and rescanned under.
    /// </summary>
    IReadOnlyList<string> HistoryFilePatterns => [ HistoryFilePattern ];

    /// <summary>
    /// Opens one history file as a positioned line reader.
    /// </summary>
    /// <remarks>
    /// Defaults to the sequential reader, ignoring <paramref name="startOffset"/>.
    /// </remarks>
    ValueTask<Func<string, ParseResult>> OpenFileAsync(
        Stream stream,
        long startOffset,
        TimeProvider clock,
        CancellationToken cancellationToken) =>
        OpenFileAsync(stream, clock, cancellationToken);

    /// <summary>
    /// Whether a raw history line is parsed at all.
    /// </summary>
    bool IsRelevantLine(ReadOnlySpan<byte> line) => true;

    /// <summary>
    /// This root's quota account, read from whatever file this tool keeps it in.
    /// </summary>
    AccountReadResult ReadAccount(string rootPath, IClaudeEnvironment environment) =>
        new(null, AccountReadStatus.NoFile, null);

    /// <summary>
    /// The file <see cref="ReadAccount"/> reads for a root this tool asserts keeps its account
    /// there, or <c>null</c> when this tool keeps none this stack reads.
    /// </summary>
    string? AccountFilePath(string rootPath, IClaudeEnvironment environment) => null;
}
