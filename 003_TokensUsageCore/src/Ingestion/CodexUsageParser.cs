/*
 * Parses Codex session lines into usage events, carrying context between lines. The first
 * session_meta sets the session, cwd, client version and provider. Each turn_context updates the
 * model and effort and records the first cwd. An event_msg of type token_count becomes an event
 * built from last_token_usage and that stored context. Lines must be fed in file order through
 * ParseLine or ObserveContext, since each call can change the shared fields.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TokensUsage.Core.Ingestion;

// Stateful by design: one parser instance handles one session file, because Codex turn_context
// lines carry the model/effort/cwd that a later token_count record inherits.
public sealed partial class CodexUsageParser
{
    private const int MaximumIdLength = 200;
    private const int MaximumPathLength = 1024;
    private const int MaximumLabelLength = 64;
    /// <summary>
    /// Used when model_provider is absent or null.
    /// </summary>
    private const string DefaultProvider = "openai";

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Once set, every later session_meta line is ignored.
    /// </summary>
    private bool _metaSeen;
    private string? _sessionId;
    private string? _cwd;
    private string? _clientVersion;
    private string _provider = DefaultProvider;
    private string? _firstTurnCwd;
    private string? _model;
    private string? _effort;
    /// <summary>
    /// Signature of the total_token_usage from the most recent accepted token_count, together with
    /// the timestamp in Unix milliseconds that was assigned to it.
    /// </summary>
    private string? _lastTotals;
    private long _lastTotalsMilliseconds;

    public CodexUsageParser(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Runs the full parse and drops the result. Token_count lines passed here still update
    /// _lastTotals.
    /// </summary>
    public void ObserveContext(string line)
    {
        ParseLine(line);
    }

    public ParseResult ParseLine(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (string.IsNullOrWhiteSpace(line))
        {
            return ParseResult.FromIgnored("blank_line");
        }

        try
        {
            using var document = JsonDocument.Parse(
                line.TrimStart('\uFEFF'),
                new JsonDocumentOptions { MaxDepth = 64 });
            return Interpret(document.RootElement);
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or FormatException)
        {
            return ParseResult.FromMalformed("invalid_json");
        }
        catch (Exception exception) when (
            exception is InvalidDataException or OverflowException)
        {
            return ParseResult.FromMalformed("invalid_token_count");
        }
    }

    private ParseResult Interpret(JsonElement root)
    {
        // A line without an object payload is ignored whatever its type.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("payload", out var payload)
            || payload.ValueKind != JsonValueKind.Object)
        {
            return ParseResult.FromIgnored("not_assistant_usage");
        }

        switch (ReadText(root, "type", MaximumIdLength))
        {
            case "session_meta":
                ObserveSessionMeta(payload);
                return ParseResult.FromIgnored("not_assistant_usage");
            case "turn_context":
                ObserveTurnContext(payload);
                return ParseResult.FromIgnored("not_assistant_usage");
            case "event_msg" when ReadText(payload, "type", MaximumIdLength) == "token_count":
                return InterpretTokenCount(root, payload);
            case "token_usage_record":
            // Both the top-level and the nested form are ignored with a reason of their own.
            case "event_msg" when ReadText(payload, "type", MaximumIdLength) == "token_usage_record":
                return ParseResult.FromIgnored("codex_usage_record_unsupported");
            default:
                return ParseResult.FromIgnored("not_assistant_usage");
        }
    }

    private void ObserveSessionMeta(JsonElement payload)
    {
        if (_metaSeen)
        {
            return;
        }

        _metaSeen = true;
        _sessionId = ReadText(payload, "id", MaximumIdLength);
        _cwd = ReadText(payload, "cwd", MaximumPathLength);
        _clientVersion = ReadText(payload, "cli_version", MaximumLabelLength);
        // A non-null value that is not a usable string becomes an empty string and later gives
        // invalid_provider. "OpenAI" becomes "openai".
        _provider = payload.TryGetProperty("model_provider", out var providerValue)
            && providerValue.ValueKind != JsonValueKind.Null
                ? ReadText(payload, "model_provider", MaximumIdLength)?.ToLowerInvariant()
                    ?? string.Empty
                : DefaultProvider;
    }

    private void ObserveTurnContext(JsonElement payload)
    {
        // An absent model keeps the previous one. A model that is present but not a string, or too
        // long, clears it, and the next token_count reports invalid_model.
        if (payload.TryGetProperty("model", out var model))
        {
            _model = ReadText(payload, "model", MaximumIdLength);
        }

        // Overwritten on every turn, so a turn without effort resets it to null.
        _effort = ReadText(payload, "effort", MaximumLabelLength);
        // Only the first non-null turn cwd is kept. It is used when session_meta had no cwd.
        _firstTurnCwd ??= ReadText(payload, "cwd", MaximumPathLength);
    }

    private ParseResult InterpretTokenCount(JsonElement root, JsonElement payload)
    {
        // A token_count without info is ignored, not reported as malformed.
        if (!payload.TryGetProperty("info", out var info) || info.ValueKind != JsonValueKind.Object)
        {
            return ParseResult.FromIgnored("not_assistant_usage");
        }

        // The checks run in order: provider, session, model, timestamp, usage fields, counts. The
        // state below changes only after every check has passed.
        if (_provider.Length == 0 || !ProviderId().IsMatch(_provider))
        {
            return ParseResult.FromMalformed("invalid_provider");
        }

        if (_sessionId is null)
        {
            return ParseResult.FromMalformed("missing_session_id");
        }

        if (_model is null || !ModelId().IsMatch(_model))
        {
            return ParseResult.FromMalformed("invalid_model");
        }

        if (!TryReadTimestamp(root, out var timestamp))
        {
            return ParseResult.FromMalformed("invalid_timestamp");
        }

        if (!TryGetUsage(info, "last_token_usage", out var last)
            || !TryGetUsage(info, "total_token_usage", out var total))
        {
            return ParseResult.FromMalformed("missing_token_fields");
        }

        var parsedLast = ReadUsage(last);
        var parsedTotal = ReadUsage(total);
        if (parsedLast is null || parsedTotal is null)
        {
            return ParseResult.FromMalformed("cache_breakdown_exceeds_total");
        }

        // The event counts come from last_token_usage. total_token_usage only feeds the signature
        // used for timing and identity.
        var tokens = parsedLast.Value.Tokens;
        if (tokens.Total == 0)
        {
            return ParseResult.FromIgnored("empty_usage");
        }

        var totalsSignature = parsedTotal.Value.Signature;
        // A repeated totals signature reuses the earlier time. Two lines with identical totals at
        // 10:00:00 and 10:00:05 both get 10:00:00.
        var occurredAtMilliseconds = totalsSignature == _lastTotals
            ? _lastTotalsMilliseconds
            : timestamp.ToUnixTimeMilliseconds();
        _lastTotals = totalsSignature;
        _lastTotalsMilliseconds = occurredAtMilliseconds;
        if (occurredAtMilliseconds != timestamp.ToUnixTimeMilliseconds())
        {
            timestamp = DateTimeOffset.FromUnixTimeMilliseconds(occurredAtMilliseconds);
        }

        // The session id and timestamp are left out, so matching provider, model, totals and last
        // usage give the same key.
        var eventIdentity = $"codex-turn|{_provider}|{_model}|{totalsSignature}|{parsedLast.Value.Signature}";
        var metadata = new UsageEvent(
            Source: "codex-local",
            EventKey: Hash(eventIdentity),
            Revision: tokens.Total,
            Timestamp: timestamp,
            SessionId: _sessionId,
            RequestId: null,
            Model: _model,
            Tokens: tokens,
            Speed: null,
            ServiceTier: null,
            InferenceGeo: null,
            WebSearchRequests: 0,
            Effort: _effort,
            ProjectPath: _cwd ?? _firstTurnCwd,
            GitBranch: null,
            IsSidechain: false,
            AgentId: null,
            AttributionAgent: null,
            ClientVersion: _clientVersion,
            ReportedCostUsd: null,
            Provider: _provider);

        return ParseResult.FromUsage(metadata);
    }

    private static bool TryGetUsage(JsonElement info, string name, out JsonElement usage)
    {
        if (info.TryGetProperty(name, out usage)
            && usage.ValueKind == JsonValueKind.Object
            && usage.TryGetProperty("input_tokens", out _)
            && usage.TryGetProperty("output_tokens", out _))
        {
            return true;
        }

        usage = default;
        return false;
    }

    private static (TokenCounts Tokens, string Signature)? ReadUsage(JsonElement usage)
    {
        // An absent or null count reads as 0. TryGetUsage has already required that input_tokens
        // and output_tokens are present.
        var input = ReadCount(usage, "input_tokens");
        var cacheRead = ReadCount(usage, "cached_input_tokens");
        var output = ReadCount(usage, "output_tokens");
        long? thinking = usage.TryGetProperty("reasoning_output_tokens", out var reasoning)
            && reasoning.ValueKind != JsonValueKind.Null
                ? ReadCount(usage, "reasoning_output_tokens")
                : null;

        // Only checks for overflow. The sum is discarded.
        _ = checked(input + output);
        // cached_input_tokens is part of input_tokens, so any larger value makes the usage
        // inconsistent.
        if (cacheRead > input)
        {
            return null;
        }

        // For example, input 1000 with 800 cached gives 200 uncached and 800 cache read. This
        // format has no cache-creation counts.
        var tokens = new TokenCounts(
            input - cacheRead,
            output,
            cacheRead,
            0,
            0,
            0,
            thinking);
        // Uses the raw input, not the uncached part. For example, 1000, 800 and 50 with no
        // reasoning give "1000|800|50|-".
        var signature = string.Join(
            '|',
            input.ToString(CultureInfo.InvariantCulture),
            cacheRead.ToString(CultureInfo.InvariantCulture),
            output.ToString(CultureInfo.InvariantCulture),
            thinking?.ToString(CultureInfo.InvariantCulture) ?? "-");
        return (tokens, signature);
    }

    /// <summary>
    /// Unlike the Claude reader, this one returns 0 for null on every field.
    /// </summary>
    private static long ReadCount(JsonElement owner, string propertyName)
    {
        if (!owner.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return 0;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var count) || count < 0)
        {
            throw new InvalidDataException("Invalid token count.");
        }

        return count;
    }

    private bool TryReadTimestamp(JsonElement root, out DateTimeOffset timestamp)
    {
        timestamp = default;
        var text = ReadText(root, "timestamp", MaximumIdLength);
        if (text is null
            || !DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return false;
        }

        // Accepted only between the Unix epoch and five minutes past the provider's current time.
        timestamp = parsed.ToUniversalTime();
        return timestamp >= DateTimeOffset.UnixEpoch
            && timestamp <= _timeProvider.GetUtcNow().AddMinutes(5);
    }

    private static string? ReadText(JsonElement owner, string key, int maximumLength)
    {
        // Non-strings, empty strings and over-length strings return null.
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

    /// <summary>
    /// Lowercase only, 1 to 64 characters. Values have already been lowercased by
    /// ObserveSessionMeta.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}\\z")]
    private static partial Regex ProviderId();

    /// <summary>
    /// Allows ':', '/', '@' and '+' beyond the Claude pattern, up to 200 characters.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._:/@+-]{0,199}\\z")]
    private static partial Regex ModelId();
}
