/*
 * Defines snake_case reason codes for parse outcomes, tags that name where usage comes from, and a
 * delegate type that examines one raw JSONL line as bytes.
 */
namespace TokensUsage.Core.Ingestion;

/// <summary>
/// These are const fields, so referencing assemblies compile the literals in and must be rebuilt if
/// a value changes.
/// </summary>
public static class ParseReasons
{
    public const string BlankLine = "blank_line";
    public const string NotAssistantUsage = "not_assistant_usage";
    public const string SyntheticModel = "synthetic_model";
    public const string InvalidJson = "invalid_json";
    public const string InvalidLine = "invalid_line_encoding_or_size";
    public const string MissingSessionId = "missing_session_id";
    public const string MissingRequestIdentity = "missing_request_identity";
    public const string InvalidModel = "invalid_model";
    public const string InvalidTimestamp = "invalid_timestamp";
    public const string MissingTokenFields = "missing_token_fields";
    public const string InvalidTokenCount = "invalid_token_count";
    public const string CacheBreakdownExceedsTotal = "cache_breakdown_exceeds_total";
    public const string InvalidReportedCost = "invalid_reported_cost";
    public const string InvalidProvider = "invalid_provider";
    public const string UsageWithoutModel = "usage_without_model";
    public const string EmptyUsage = "empty_usage";
    public const string InvalidArchive = "invalid_archive";
    public const string ArchiveTooLarge = "archive_too_large";
    public const string CodexUsageRecordUnsupported = "codex_usage_record_unsupported";
}

/// <summary>
/// Strings like these fill UsageEvent.Source, half of the deduplicator's (Source, EventKey) key, so
/// equal EventKeys from different sources stay separate.
/// </summary>
public static class UsageSources
{
    public const string ClaudeLocal = "claude-local";
    public const string PiLocal = "pi-local";
    public const string CodexLocal = "codex-local";
    public const string Live = "live";
}

/// <summary>
/// The line arrives as undecoded bytes in a span, which the filter cannot keep past the call.
/// </summary>
public delegate bool JsonlLineFilter(System.ReadOnlySpan<byte> line);
