/*
 * Builds JSON lines shaped like Claude Code, Codex and Pi usage logs and writes them into a
 * temporary home. ClaudeLine, CodexSession and PiSession return serialized lines stamped by
 * Recent. The Write methods place those lines at each tool's path, all through Append except the
 * zstd archive. Tests build lines first and then write them, and can call a writer again later to
 * add lines to a file already collected.
 */
using System.Globalization;
using System.Text.Json;

namespace TokensUsage.Probe.Tests.Infrastructure;

/// <summary>
/// Writes usage logs by hand into a temporary home, laid out as Claude Code
/// (<c>.claude/projects</c>), Codex (<c>.codex/sessions</c>) and Pi (<c>.pi/agent/sessions</c>) write them.
/// </summary>
public static class TestLogs
{
    /// <summary>
    /// Every line built here uses these model names, and CollectionJobTests expects each exported
    /// row to be priced above zero.
    /// </summary>
    public const string ClaudeModel = "claude-sonnet-4-5";
    public const string CodexModel = "gpt-5";

    /// <summary>A recent instant (inside every default period) in the log's text form.</summary>
    public static string Recent(int minutesAgo = 10) =>
        DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// The anonymous members become JSON keys exactly as spelled, snake_case ones included. Each
    /// request id gives a distinct "msg_" id, and cache counts are zero, so only the input and
    /// output tokens count.
    /// </summary>
    public static string ClaudeLine(string sessionId, string requestId, long input = 1000, long output = 500) =>
        JsonSerializer.Serialize(new
        {
            type = "assistant",
            sessionId,
            requestId,
            timestamp = Recent(),
            cwd = "/work/demo",
            gitBranch = "main",
            version = "2.0.0",
            message = new
            {
                id = "msg_" + requestId,
                model = ClaudeModel,
                usage = new { input_tokens = input, output_tokens = output, cache_read_input_tokens = 0, cache_creation_input_tokens = 0 },
            },
        });

    /// <summary>Writes (or appends to) <c>.claude/projects/{project}/{sessionId}.jsonl</c>.</summary>
    public static string WriteClaude(string home, string project, string sessionId, params string[] lines) =>
        Append(Path.Combine(home, ".claude", "projects", project, sessionId + ".jsonl"), lines);

    /// <summary>A Codex rollout: session meta, turn context, and one token count per turn.</summary>
    public static string[] CodexSession(string sessionId, string cwd = "/work/codex", params (long Input, long Output)[] turns)
    {
        // A rollout always opens with the session_meta and turn_context lines, before any turn.
        var lines = new List<string>
        {
            JsonSerializer.Serialize(new { type = "session_meta", timestamp = Recent(), payload = new { id = sessionId, cwd, cli_version = "0.50.0", model_provider = "openai" } }),
            JsonSerializer.Serialize(new { type = "turn_context", timestamp = Recent(), payload = new { model = CodexModel, cwd } }),
        };
        // The totals run across turns: for turns (2000, 400) then (500, 100), the second line's
        // last usage is 500/100 and its total is 2500/500.
        long totalInput = 0, totalOutput = 0;
        foreach ((long input, long output) in turns)
        {
            totalInput += input;
            totalOutput += output;
            lines.Add(JsonSerializer.Serialize(new
            {
                type = "event_msg",
                timestamp = Recent(),
                payload = new
                {
                    type = "token_count",
                    info = new
                    {
                        last_token_usage = new { input_tokens = input, cached_input_tokens = 0, output_tokens = output },
                        total_token_usage = new { input_tokens = totalInput, cached_input_tokens = 0, output_tokens = totalOutput },
                    },
                },
            }));
        }

        // Callers pass turns by name, because cwd sits before the params array.
        return lines.ToArray();
    }

    /// <summary>Writes <c>.codex/sessions/{relativePath}</c>.</summary>
    public static string WriteCodex(string home, string relativePath, params string[] lines) =>
        Append(Path.Combine(home, ".codex", "sessions", relativePath), lines);

    /// <summary>Writes <c>.codex/sessions/{relativePath}</c> compressed with zstd (a <c>.jsonl.zst</c> archive).</summary>
    public static string WriteCodexArchive(string home, string relativePath, params string[] lines)
    {
        // The archive is created whole, overwriting any file at the path, unlike the appending
        // writers.
        string path = Path.Combine(home, ".codex", "sessions", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The using declarations dispose the zstd stream before the file, so the compressed frame
        // is finished before the file closes.
        using var file = File.Create(path);
        using var zstd = new ZstdSharp.CompressionStream(file);
        // Lines are joined with '\n' and given a final newline, so the archive ends like a JSON
        // lines file.
        zstd.Write(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines) + "\n"));
        return path;
    }

    /// <summary>A Pi session: the header line, then one assistant message per response.</summary>
    public static string[] PiSession(string sessionId, params (string ResponseId, long Input, long Output)[] responses)
    {
        // The header carries the session id; each response then adds one assistant message with
        // its own responseId and usage.
        var lines = new List<string> { JsonSerializer.Serialize(new { type = "session", id = sessionId, cwd = "/work/pi", timestamp = Recent() }) };
        foreach ((string responseId, long input, long output) in responses)
        {
            lines.Add(JsonSerializer.Serialize(new
            {
                type = "message",
                timestamp = Recent(),
                message = new
                {
                    role = "assistant",
                    provider = "anthropic",
                    model = ClaudeModel,
                    responseId,
                    usage = new { input, output, cacheRead = 0, cacheWrite = 0 },
                },
            }));
        }

        return lines.ToArray();
    }

    /// <summary>Writes <c>.pi/agent/sessions/{folder}/{name}.jsonl</c>.</summary>
    public static string WritePi(string home, string folder, string name, params string[] lines) =>
        Append(Path.Combine(home, ".pi", "agent", "sessions", folder, name + ".jsonl"), lines);

    /// <summary>
    /// Missing folders are created and the lines are appended with a newline after each, creating
    /// the file if absent; tests also use this for settings.json.
    /// </summary>
    public static string Append(string path, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllLines(path, lines);
        return path;
    }
}
