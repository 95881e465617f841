/*
 * Holds one usage event in mutable properties: its time and origin (data source, session, model,
 * tool, provider, and optional project and branch), token counts split into input, output, cache
 * reads and three kinds of cache write, and an optional cost.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TokensUsage.Probe.Features.Export;

/// <summary>
/// One row of the detailed usage export.
/// </summary>
internal sealed class ExportRow
{
    public long TimestampUtc { get; set; }
    public string DataSource { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Model { get; set; } = "";
    public string Tool { get; set; } = "";
    public string Provider { get; set; } = "";
    public string? Project { get; set; }
    public string? GitBranch { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWrite5mTokens { get; set; }
    public long CacheWrite1hTokens { get; set; }
    public long CacheWriteUnspecifiedTokens { get; set; }
    /// <summary>
    /// Unlike the origin strings, which default to empty, both cost fields are nullable, so a row
    /// can carry no cost at all.
    /// </summary>
    public long? CostNanos { get; set; }
    public string? CostStatus { get; set; }
}
