/*
 * Turns Pi session JSONL records into usage events, with ParseHeader taking the session id and
 * working directory from a "session" record and ParseLine interpreting each later line against
 * that context. ParseLine parses the JSON with a depth limit of 64 and hands the root to
 * Interpret. Interpret picks the object that owns the usage block from the envelope type, then
 * checks provider, model, session, timestamp, token counts and cost in a fixed order, so the first
 * failing check decides the reason. Bad token counts are thrown as exceptions from the count
 * helpers and mapped back to malformed results in ParseLine. Every accepted event gets a SHA-256
 * identity for deduplication.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TokensUsage.Core.Ingestion;

/// <summary>Parses Pi Coding Agent session records into normalized token usage.</summary>
public static partial class PiUsageParser
{
    private const int MaximumIdLength = 200;
    private const int MaximumPathLength = 1024;

    /// <summary>Extracts coarse session context from a Pi session header record.</summary>
    public static PiSessionContext? ParseHeader(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        try {
            using JsonDocument document = JsonDocument.Parse(line.TrimStart('\uFEFF'),
                new JsonDocumentOptions { MaxDepth = 64 });
            JsonElement root = document.RootElement;
            // ReadText yields null for a missing, non-string, empty or over-long value, so any of
            // these makes the line not a header.
            if (ReadText(root, "type", MaximumIdLength) != "session") { return null; }
            string? id = ReadText(root, "id", MaximumIdLength);
            // A header without an id gives no context, while the working directory is optional and
            // may be up to 1024 characters.
            return id is null ? null : new PiSessionContext(id, ReadText(root, "cwd", MaximumPathLength));
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>Parses a Pi JSONL line using the metadata from its file's session header.</summary>
    public static ParseResult ParseLine(string line, PiSessionContext context, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(timeProvider);
        if (string.IsNullOrWhiteSpace(line)) { return ParseResult.FromIgnored("blank_line"); }
        try {
            using JsonDocument document = JsonDocument.Parse(line.TrimStart('\uFEFF'),
                new JsonDocumentOptions { MaxDepth = 64 });
            return Interpret(document.RootElement, context, timeProvider);
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) {
            return ParseResult.FromMalformed("invalid_json");
        } catch (InvalidDataException) {
            // Thrown by ReadCount for a count that is null, non-numeric, fractional, negative or
            // outside the long range.
            return ParseResult.FromMalformed("invalid_token_count");
        } catch (OverflowException) { return ParseResult.FromMalformed("invalid_token_count"); }
    }

    private static ParseResult Interpret(JsonElement root, PiSessionContext context, TimeProvider timeProvider)
    {
        // A root that is an array, string or number cannot hold a usage record.
        if (root.ValueKind != JsonValueKind.Object) { return ParseResult.FromIgnored("not_assistant_usage"); }
        string? envelopeType = ReadText(root, "type", MaximumIdLength);
        JsonElement usageOwner;
        string kind;
        bool isMessage;
        long? created = null;
        string? responseId = null;
        string? toolCallId = null;
        // Message envelopes keep their usage inside the nested message object, while usage,
        // compaction and branch_summary records carry it on the root itself.
        switch (envelopeType)
        {
            case "message":
                if (!root.TryGetProperty("message", out usageOwner) || usageOwner.ValueKind != JsonValueKind.Object)
                { return ParseResult.FromIgnored("not_assistant_usage"); }
                string? role = ReadText(usageOwner, "role", MaximumIdLength);
                // Tool results are accepted too, but get the kind "tool" and are not treated as
                // messages, so they must name both provider and model.
                if (role != "assistant" && role != "toolResult") { return ParseResult.FromIgnored("not_assistant_usage"); }
                kind = role == "assistant" ? "message" : "tool";
                isMessage = role == "assistant";
                // The nested millisecond timestamp serves as a fallback timestamp and as the time
                // part of the identity.
                created = ReadMilliseconds(usageOwner);
                responseId = ReadText(usageOwner, "responseId", MaximumIdLength);
                toolCallId = ReadText(usageOwner, "toolCallId", MaximumIdLength);
                break;
            case "usage":
                usageOwner = root;
                // A missing kind still gives "usage|", so such records share one kind.
                kind = "usage|" + ReadText(root, "kind", MaximumIdLength);
                isMessage = false;
                break;
            case "compaction":
            case "branch_summary":
                usageOwner = root;
                kind = ReadText(root, "type", MaximumIdLength)!;
                isMessage = false;
                break;
            default: return ParseResult.FromIgnored("not_assistant_usage");
        }
        if (!usageOwner.TryGetProperty("usage", out JsonElement usage) || usage.ValueKind != JsonValueKind.Object)
        { return ParseResult.FromIgnored("not_assistant_usage"); }
        string? provider = ReadText(usageOwner, "provider", MaximumIdLength);
        string? model = ReadText(usageOwner, "model", MaximumIdLength);
        // Non-message records without provider or model are skipped.
        if (!isMessage && (provider is null || model is null)) { return ParseResult.FromIgnored("usage_without_model"); }
        provider = provider?.ToLowerInvariant();
        // Provider is lowercased before matching, so "OpenAI" is accepted as "openai"; an
        // assistant message lacking it lands here as malformed rather than ignored.
        if (provider is null || !ProviderId().IsMatch(provider)) { return ParseResult.FromMalformed("invalid_provider"); }
        if (model is null || !ModelId().IsMatch(model)) { return ParseResult.FromMalformed("invalid_model"); }
        // A file without a parseable header has a null session id, so none of its usage lines is
        // accepted.
        if (context.SessionId is null) { return ParseResult.FromMalformed("missing_session_id"); }
        if (!TryReadTimestamp(root, created, timeProvider, out DateTimeOffset timestamp)) { return ParseResult.FromMalformed("invalid_timestamp"); }
        // Both fields must be present; a present but null value fails later in ReadCount as an
        // invalid token count.
        if (!usage.TryGetProperty("input", out _) || !usage.TryGetProperty("output", out _))
        { return ParseResult.FromMalformed("missing_token_fields"); }
        TokenCounts? counts = ReadTokens(usage);
        if (counts is null) { return ParseResult.FromMalformed("cache_breakdown_exceeds_total"); }
        if (!TryReadReportedCost(usage, out decimal? cost)) { return ParseResult.FromMalformed("invalid_reported_cost"); }
        // Zero usage is ignored only after every value has been checked, so bad values are still
        // reported as malformed.
        if (counts.Total == 0) { return ParseResult.FromIgnored("empty_usage"); }

        string time = (created ?? timestamp.ToUnixTimeMilliseconds()).ToString(CultureInfo.InvariantCulture);
        // Assistant messages with a response id are identified by provider and response id alone;
        // every other record uses its kind, provider, model, time, tool call id and all counts.
        // Example: a tool record with provider "p", model "m", time 1000, tool call "c1" and
        // counts 10, 5, 0, 0, 0 yields "pi-tool|p|m|1000|c1|10|5|0|0|0".
        string identity = responseId is not null && kind == "message"
            ? "pi-response|" + provider + "|" + responseId
            : "pi-" + kind + "|" + provider + "|" + model + "|" + time + "|" + toolCallId
            + "|" + counts.Input + "|" + counts.Output + "|" + counts.CacheRead + "|" + counts.CacheWrite
            + "|" + counts.CacheWrite1h;
        return ParseResult.FromUsage(new UsageEvent(
            "pi-local", Hash(identity), counts.Total, timestamp, context.SessionId,
            kind == "message" ? responseId : null, model, counts, Speed: null, ServiceTier: null,
            InferenceGeo: null, WebSearchRequests: 0, Effort: null, ProjectPath: context.Cwd, GitBranch: null,
            IsSidechain: false, AgentId: null, AttributionAgent: null, ClientVersion: null,
            Provider: provider, ReportedCostUsd: cost));
    }

    private static TokenCounts? ReadTokens(JsonElement usage)
    {
        long input = ReadCount(usage, "input", required: true), output = ReadCount(usage, "output", required: true);
        long cacheRead = ReadCount(usage, "cacheRead"), cacheWriteTotal = ReadCount(usage, "cacheWrite");
        long longCache = ReadCount(usage, "cacheWrite1h");
        // The one-hour cache write is a share of the total cache write. Example: cacheWrite 100
        // and cacheWrite1h 30 pass 30 and 70 to TokenCounts, while cacheWrite1h 120 is rejected.
        if (longCache > cacheWriteTotal) { return null; }
        long? reasoning = null;
        // Reasoning stays null when absent or JSON null, which keeps "not reported" apart from a
        // reported zero.
        if (usage.TryGetProperty("reasoning", out JsonElement value) && value.ValueKind != JsonValueKind.Null)
        { reasoning = ReadCount(usage, "reasoning"); }
        // Example: input long.MaxValue plus output 1 overflows here and ParseLine reports
        // invalid_token_count.
        checked { _ = input + output + cacheRead + cacheWriteTotal; }
        // Pi cache components are disjoint: input + output + read + write is the event total.
        return new TokenCounts(input, output, cacheRead, 0, longCache, cacheWriteTotal - longCache, reasoning);
    }

    private static long ReadCount(JsonElement owner, string propertyName, bool required = false)
    {
        // Optional counts that are missing or null count as zero; a missing required count also
        // returns zero, but Interpret has already checked that input and output exist.
        if (!owner.TryGetProperty(propertyName, out JsonElement value) || !required && value.ValueKind == JsonValueKind.Null) { return 0; }
        // Rejects strings, fractions such as 1.5, values beyond the long range and negative
        // numbers.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long result) || result < 0) { throw new InvalidDataException("Invalid token count."); }
        return result;
    }

    private static bool TryReadReportedCost(JsonElement usage, out decimal? cost)
    {
        cost = null;
        // A missing cost block, a non-object block, a missing total or a null total all mean no
        // reported cost, not a failure.
        if (!usage.TryGetProperty("cost", out JsonElement containerElement)
            || containerElement.ValueKind != JsonValueKind.Object
            || !containerElement.TryGetProperty("total", out JsonElement totalElement)
            || totalElement.ValueKind == JsonValueKind.Null) { return true; }
        // The total must be a number from 0 to ReportedCostLimits.MaximumUsd, which is one
        // million.
        if (totalElement.ValueKind != JsonValueKind.Number || !totalElement.TryGetDecimal(out decimal value)
            || value < 0m || value > ReportedCostLimits.MaximumUsd) { return false; }
        cost = value;
        return true;
    }

    private static long? ReadMilliseconds(JsonElement message)
        => message.TryGetProperty("timestamp", out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long ms) && ms >= 0 ? ms : null;

    private static bool TryReadTimestamp(JsonElement root, long? messageMilliseconds, TimeProvider timeProvider, out DateTimeOffset timestamp)
    {
        string? serialized = ReadText(root, "timestamp", MaximumIdLength);
        // A root timestamp that exists but is not a usable string, such as a number or an empty
        // string, fails instead of falling back to the message milliseconds.
        if (serialized is null && root.TryGetProperty("timestamp", out _)) { timestamp = default; return false; }
        bool valid = true;
        if (serialized is not null)
        {
            // AssumeUniversal reads a string without an offset as UTC; a failed parse leaves valid
            // false.
            valid = DateTimeOffset.TryParse(serialized, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed);
            timestamp = parsed.ToUniversalTime();
        }
        else if (messageMilliseconds is { } ms) { if (ms > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()) { timestamp = default; return false; } timestamp = DateTimeOffset.FromUnixTimeMilliseconds(ms); }
        else { timestamp = default; return false; }
        // Accepted times run from the Unix epoch to five minutes after the provider's current UTC
        // time.
        return valid && timestamp >= DateTimeOffset.UnixEpoch && timestamp <= timeProvider.GetUtcNow().AddMinutes(5);
    }

    private static string? ReadText(JsonElement owner, string key, int maximumLength)
        => owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text && text.Length <= maximumLength ? text : null;

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes of the identity.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Provider ids are lowercase, start with a letter or digit and have at most 64 characters;
    /// model ids allow mixed case plus ":", "/", "@" and "+" and have at most 200 characters.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,63}\z")] private static partial Regex ProviderId();
    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9._:/@+-]{0,199}\z")] private static partial Regex ModelId();
}
