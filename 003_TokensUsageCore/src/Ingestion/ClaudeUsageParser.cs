/*
 * Turns one Claude JSON line into a parse result: a usage event, an ignored line or a malformed
 * line with a reason. Interpret checks in a fixed order. Lines that are not assistant usage, and
 * synthetic-model lines, are ignored before the identity checks, so they are never reported as
 * malformed. Counts that are invalid or overflow raise exceptions, and ParseLine maps these to
 * "invalid_token_count". The event key is a SHA-256 hash of the session and request identity, and
 * Revision carries the token total.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TokensUsage.Core.Ingestion;

public static partial class ClaudeUsageParser
{
    /// <summary>
    /// Ids and labels longer than this are read as absent, not cut short.
    /// </summary>
    private const int MaximumIdLength = 200;
    private const int MaximumPathLength = 1024;

    public static ParseResult ParseLine(string line, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(timeProvider);

        // Whitespace-only lines are ignored, not treated as malformed.
        if (string.IsNullOrWhiteSpace(line))
        {
            return ParseResult.FromIgnored("blank_line");
        }

        try
        {
            // Leading byte order marks are stripped. Nesting deeper than 64 throws a
            // JsonException, which is reported as invalid_json.
            using var document = JsonDocument.Parse(
                line.TrimStart('\uFEFF'),
                new JsonDocumentOptions { MaxDepth = 64 });
            return Interpret(document.RootElement, timeProvider);
        }
        catch (Exception exception) when (
            exception is JsonException
            or InvalidOperationException
            or FormatException)
        {
            return ParseResult.FromMalformed("invalid_json");
        }
        catch (InvalidDataException)
        {
            // Thrown by ReadCount when a count is not a non-negative Int64 number.
            return ParseResult.FromMalformed("invalid_token_count");
        }
        catch (OverflowException)
        {
            // Raised by the checked sums in ReadTokens.
            return ParseResult.FromMalformed("invalid_token_count");
        }
    }

    private static ParseResult Interpret(JsonElement root, TimeProvider timeProvider)
    {
        if (!TryReadAssistantUsage(root, out var message, out var usage))
        {
            return ParseResult.FromIgnored("not_assistant_usage");
        }

        var model = ReadText(message, "model", MaximumIdLength);
        // Synthetic entries are skipped before the session and request checks, so they are ignored
        // even when those fields are missing.
        if (model == "<synthetic>")
        {
            return ParseResult.FromIgnored("synthetic_model");
        }

        var sessionId = ReadText(root, "sessionId", MaximumIdLength);
        if (sessionId is null)
        {
            return ParseResult.FromMalformed("missing_session_id");
        }

        var requestId = ReadText(root, "requestId", MaximumIdLength);
        // requestId takes priority and message.id is the fallback. For example, session "s1" with
        // request "r1" hashes "claude-request|s1|r1".
        var messageId = requestId ?? ReadText(message, "id", MaximumIdLength);
        if (messageId is null)
        {
            return ParseResult.FromMalformed("missing_request_identity");
        }

        // The model must start with a letter or digit and have at most 100 characters drawn from
        // letters, digits, '.', '_' and '-'. A model containing '/' or ':' is reported as
        // invalid_model.
        if (model is null || !ModelId().IsMatch(model))
        {
            return ParseResult.FromMalformed("invalid_model");
        }

        if (!TryReadTimestamp(root, timeProvider, out var timestamp))
        {
            return ParseResult.FromMalformed("invalid_timestamp");
        }

        // This only checks that the fields are present. A null value gets past here, but ReadCount
        // with required: true then throws, giving invalid_token_count.
        if (!usage.TryGetProperty("input_tokens", out _) ||
            !usage.TryGetProperty("output_tokens", out _))
        {
            return ParseResult.FromMalformed("missing_token_fields");
        }

        var tokens = ReadTokens(usage);
        if (tokens is null)
        {
            // ReadTokens returns null only when the cache split exceeds the reported cache
            // creation.
            return ParseResult.FromMalformed("cache_breakdown_exceeds_total");
        }

        if (!TryReadReportedCost(root, message, usage, out var reportedCost))
        {
            return ParseResult.FromMalformed("invalid_reported_cost");
        }

        var metadata = new UsageEvent(
            Source: "claude-local",
            EventKey: Hash($"claude-request|{sessionId}|{messageId}"),
            Revision: tokens.Total,
            Timestamp: timestamp,
            SessionId: sessionId,
            RequestId: requestId,
            Model: model,
            Tokens: tokens,
            Speed: ReadText(usage, "speed", MaximumIdLength),
            ServiceTier: ReadText(usage, "service_tier", MaximumIdLength),
            InferenceGeo: ReadText(usage, "inference_geo", MaximumIdLength),
            WebSearchRequests: ReadWebSearchRequests(usage),
            Effort: ReadText(root, "perTurnEffort", MaximumIdLength)
                ?? ReadText(root, "effort", MaximumIdLength),
            ProjectPath: ReadText(root, "cwd", MaximumPathLength),
            GitBranch: ReadText(root, "gitBranch", MaximumPathLength),
            IsSidechain: root.TryGetProperty("isSidechain", out var sidechain)
                && sidechain.ValueKind == JsonValueKind.True,
            AgentId: ReadText(root, "agentId", MaximumIdLength),
            AttributionAgent: ReadText(root, "attributionAgent", MaximumIdLength),
            ClientVersion: ReadText(root, "version", MaximumIdLength),
            ReportedCostUsd: reportedCost,
            Provider: "anthropic");

        return ParseResult.FromUsage(metadata);
    }

    private static TokenCounts? ReadTokens(JsonElement usage)
    {
        // input and output are required only in the sense that a null value throws. Absent fields
        // were already rejected by Interpret.
        var input = ReadCount(usage, "input_tokens", required: true);
        var output = ReadCount(usage, "output_tokens", required: true);
        var cacheRead = ReadCount(usage, "cache_read_input_tokens");
        // Tells an explicit cache_creation_input_tokens apart from one that is absent or null,
        // since both read as 0.
        var hasCacheCreation = usage.TryGetProperty(
            "cache_creation_input_tokens",
            out var cacheCreationValue)
            && cacheCreationValue.ValueKind != JsonValueKind.Null;
        var cacheCreation = ReadCount(usage, "cache_creation_input_tokens");

        var cache5m = 0L;
        var cache1h = 0L;
        if (usage.TryGetProperty("cache_creation", out var creation)
            && creation.ValueKind == JsonValueKind.Object)
        {
            cache5m = ReadCount(creation, "ephemeral_5m_input_tokens");
            cache1h = ReadCount(creation, "ephemeral_1h_input_tokens");
        }

        // A checked sum, so two huge split values throw OverflowException instead of wrapping.
        var splitTotal = checked(cache5m + cache1h);
        // Without an aggregate, the split stands in for it. For example, 5m=30 and 1h=20 give
        // cacheCreation=50 and a remainder of 0.
        if (!hasCacheCreation)
        {
            cacheCreation = splitTotal;
        }

        // For example, an aggregate of 40 with a split of 30+20=50 returns null.
        if (splitTotal > cacheCreation)
        {
            return null;
        }

        // The sum is discarded. It exists only so that a total overflowing Int64 throws here.
        _ = checked(input + output + cacheRead + cacheCreation);
        long? thinking = null;
        // thinking stays null, not 0, when the details object or the thinking_tokens value is
        // missing or null.
        if (usage.TryGetProperty("output_tokens_details", out var details)
            && details.ValueKind == JsonValueKind.Object
            && details.TryGetProperty("thinking_tokens", out var thinkingValue)
            && thinkingValue.ValueKind != JsonValueKind.Null)
        {
            thinking = ReadCount(details, "thinking_tokens");
        }

        // Cache creation that is not attributed to either TTL. For example, an aggregate of 100
        // with a split of 60 leaves 40.
        var otherCacheCreation = Math.Max(0L, cacheCreation - splitTotal);
        return new TokenCounts(
            input,
            output,
            cacheRead,
            cache5m,
            cache1h,
            otherCacheCreation,
            thinking);
    }

    /// <summary>
    /// A missing, non-integer or negative count yields 0 rather than making the line malformed.
    /// </summary>
    private static int ReadWebSearchRequests(JsonElement usage)
    {
        if (usage.TryGetProperty("server_tool_use", out var serverTools)
            && serverTools.ValueKind == JsonValueKind.Object
            && serverTools.TryGetProperty("web_search_requests", out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var count)
            && count >= 0)
        {
            return count;
        }

        return 0;
    }

    /// <summary>
    /// An absent property always yields 0. The required flag changes only how null is handled: null
    /// throws when required and yields 0 otherwise.
    /// </summary>
    private static long ReadCount(JsonElement owner, string propertyName, bool required = false)
    {
        if (!owner.TryGetProperty(propertyName, out var value)
            || (!required && value.ValueKind == JsonValueKind.Null))
        {
            return 0;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var count) || count < 0)
        {
            throw new InvalidDataException("Invalid token count.");
        }

        return count;
    }

    /// <summary>
    /// Searches root, then message, then usage, and within each tries "costUSD" before "cost_usd".
    /// The first non-null value decides the result, so an invalid first value fails even if a later
    /// one is valid. When no cost is found the method succeeds with a null cost.
    /// </summary>
    private static bool TryReadReportedCost(
        JsonElement root,
        JsonElement message,
        JsonElement usage,
        out decimal? cost)
    {
        cost = null;
        foreach (var owner in new[] { root, message, usage })
        {
            foreach (var name in new[] { "costUSD", "cost_usd" })
            {
                if (!owner.TryGetProperty(name, out var value)
                    || value.ValueKind == JsonValueKind.Null)
                {
                    continue;
                }

                if (value.ValueKind != JsonValueKind.Number
                    || !value.TryGetDecimal(out var amount)
                    || amount < 0m
                    || amount > ReportedCostLimits.MaximumUsd)
                {
                    return false;
                }

                cost = amount;
                return true;
            }
        }

        return true;
    }

    private static bool TryReadAssistantUsage(
        JsonElement root,
        out JsonElement message,
        out JsonElement usage)
    {
        message = default;
        usage = default;
        // Every link must be a JSON object, and type must be exactly "assistant".
        return root.ValueKind == JsonValueKind.Object
            && ReadText(root, "type", MaximumIdLength) == "assistant"
            && root.TryGetProperty("message", out message)
            && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("usage", out usage)
            && usage.ValueKind == JsonValueKind.Object;
    }

    private static bool TryReadTimestamp(
        JsonElement root,
        TimeProvider timeProvider,
        out DateTimeOffset timestamp)
    {
        // A missing timestamp reaches TryParse as null and fails. A value without an offset is
        // taken as UTC.
        var parsed = DateTimeOffset.TryParse(
            ReadText(root, "timestamp", MaximumIdLength),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out timestamp);
        // Timestamps are accepted from the Unix epoch up to five minutes past the provider's
        // current time, which allows for small clock skew.
        timestamp = timestamp.ToUniversalTime();
        return parsed
            && timestamp >= DateTimeOffset.UnixEpoch
            && timestamp <= timeProvider.GetUtcNow().AddMinutes(5);
    }

    private static string? ReadText(JsonElement owner, string key, int maximumLength)
    {
        // Non-strings, empty strings and strings over the limit all return null. A 201-character
        // sessionId therefore counts as a missing session id.
        return owner.ValueKind == JsonValueKind.Object
            && owner.TryGetProperty(key, out var property)
            && property.ValueKind == JsonValueKind.String
            && property.GetString() is { Length: > 0 } text
            && text.Length <= maximumLength
                ? text
                : null;
    }

    private static string Hash(string value)
    {
        // 64 lowercase hex characters of the SHA-256 hash of the UTF-8 bytes.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._-]{0,99}\\z")]
    private static partial Regex ModelId();
}
