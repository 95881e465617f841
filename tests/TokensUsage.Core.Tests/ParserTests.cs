using TokensUsage.Core.Ingestion;

namespace TokensUsage.Core.Tests;

public class ParserTests
{
    private static readonly TimeProvider Clock = TimeProvider.System;
    private static readonly DateTimeOffset At = DateTimeOffset.Parse("2026-03-01T10:00:00Z");

    [Fact]
    public void ClaudeLineBecomesItsUsageEvent()
    {
        const string line = """
            {"type":"assistant","sessionId":"s1","requestId":"req_1","timestamp":"2026-03-01T10:00:00Z","cwd":"/p","gitBranch":"main","version":"2.1.0","isSidechain":true,"message":{"id":"msg_1","model":"claude-sonnet-4-5-20250929","usage":{"input_tokens":10,"output_tokens":20,"cache_read_input_tokens":30,"cache_creation_input_tokens":70,"cache_creation":{"ephemeral_5m_input_tokens":40,"ephemeral_1h_input_tokens":20},"speed":"standard","inference_geo":"us","server_tool_use":{"web_search_requests":1}}}}
            """;

        var e = ClaudeUsageParser.ParseLine(line, Clock).Event!;

        Assert.Equal(("claude-local", "anthropic", "s1", "req_1", "claude-sonnet-4-5-20250929", At),
            (e.Source, e.Provider, e.SessionId, e.RequestId, e.Model, e.Timestamp));
        Assert.Equal(new TokenCounts(10, 20, 30, 40, 20, 10, null), e.Tokens);
        Assert.Equal(130, e.Revision);
        Assert.Equal(("standard", "us", 1, "/p", "main", true, "2.1.0"),
            (e.Speed, e.InferenceGeo, e.WebSearchRequests, e.ProjectPath, e.GitBranch, e.IsSidechain, e.ClientVersion));
    }

    private const string CodexTokenCount = """
        {"timestamp":"2026-03-01T10:00:00Z","type":"event_msg","payload":{"type":"token_count","info":{"total_token_usage":{"input_tokens":1000,"cached_input_tokens":300,"output_tokens":500,"reasoning_output_tokens":200},"last_token_usage":{"input_tokens":1000,"cached_input_tokens":300,"output_tokens":500,"reasoning_output_tokens":200}}}}
        """;

    [Fact]
    public void CodexSessionBecomesItsUsageEvent()
    {
        var parser = new CodexUsageParser(Clock);
        parser.ObserveContext("""{"type":"session_meta","payload":{"id":"sess-1","cwd":"/repo","cli_version":"0.50.0","model_provider":"openai"}}""");
        Assert.Equal(ParseOutcome.Ignored,
            parser.ParseLine("""{"type":"turn_context","payload":{"model":"gpt-5-codex","effort":"high","cwd":"/other"}}""").Outcome);

        var e = parser.ParseLine(CodexTokenCount).Event!;

        Assert.Equal(("codex-local", "openai", "sess-1", "gpt-5-codex", "high", "/repo", "0.50.0", At),
            (e.Source, e.Provider, e.SessionId, e.Model, e.Effort, e.ProjectPath, e.ClientVersion, e.Timestamp));
        Assert.Equal(new TokenCounts(700, 500, 300, 0, 0, 0, 200), e.Tokens);
    }

    [Fact]
    public void PiSessionBecomesItsUsageEvent()
    {
        var context = PiUsageParser.ParseHeader("""{"type":"session","id":"pi-1","cwd":"/work","timestamp":"2026-03-01T09:00:00Z"}""")!;
        const string line = """
            {"type":"message","timestamp":"2026-03-01T10:00:00Z","message":{"role":"assistant","provider":"anthropic","model":"claude-sonnet-4-5","responseId":"resp_1","usage":{"input":100,"output":50,"cacheRead":200,"cacheWrite":30,"cost":{"total":0.01}}}}
            """;

        var e = PiUsageParser.ParseLine(line, context, Clock).Event!;

        Assert.Equal(("pi-local", "anthropic", "pi-1", "resp_1", "claude-sonnet-4-5", "/work", At),
            (e.Source, e.Provider, e.SessionId, e.RequestId, e.Model, e.ProjectPath, e.Timestamp));
        Assert.Equal(new TokenCounts(100, 50, 200, 0, 0, 30, null), e.Tokens);
        Assert.Equal((380L, 0.01m), (e.Revision, e.ReportedCostUsd));
    }

    [Theory]
    [InlineData("claude", "{not json", ParseOutcome.Malformed, "invalid_json")]
    [InlineData("claude", "   ", ParseOutcome.Ignored, "blank_line")]
    [InlineData("claude", """{"type":"user","message":{"content":"hi"}}""", ParseOutcome.Ignored, "not_assistant_usage")]
    [InlineData("claude", """{"type":"assistant","sessionId":"s","message":{"model":"<synthetic>","usage":{}}}""", ParseOutcome.Ignored, "synthetic_model")]
    [InlineData("claude", """{"type":"assistant","requestId":"r","message":{"model":"m","usage":{}}}""", ParseOutcome.Malformed, "missing_session_id")]
    [InlineData("claude", """{"type":"assistant","sessionId":"s","requestId":"r","timestamp":"2026-03-01T10:00:00Z","message":{"model":"m","usage":{"input_tokens":-1,"output_tokens":1}}}""", ParseOutcome.Malformed, "invalid_token_count")]
    [InlineData("codex", "{not json", ParseOutcome.Malformed, "invalid_json")]
    [InlineData("codex", CodexTokenCount, ParseOutcome.Malformed, "missing_session_id")]
    [InlineData("codex", """{"type":"token_usage_record","payload":{}}""", ParseOutcome.Ignored, "codex_usage_record_unsupported")]
    [InlineData("pi", "{not json", ParseOutcome.Malformed, "invalid_json")]
    [InlineData("pi", """{"type":"message","message":{"role":"user","content":"hi"}}""", ParseOutcome.Ignored, "not_assistant_usage")]
    [InlineData("pi", """{"type":"usage","kind":"x","usage":{"input":1,"output":1}}""", ParseOutcome.Ignored, "usage_without_model")]
    [InlineData("pi", """{"type":"message","timestamp":"2026-03-01T10:00:00Z","message":{"role":"assistant","provider":"openai","model":"gpt-5","usage":{"input":0,"output":0}}}""", ParseOutcome.Ignored, "empty_usage")]
    public void ParsersReportMalformedAndIgnoredLines(string tool, string line, ParseOutcome outcome, string reason)
    {
        var result = tool switch
        {
            "claude" => ClaudeUsageParser.ParseLine(line, Clock),
            "codex" => new CodexUsageParser(Clock).ParseLine(line),
            _ => PiUsageParser.ParseLine(line, new PiSessionContext("pi-1", null), Clock),
        };

        Assert.Equal((outcome, reason), (result.Outcome, result.Reason));
        Assert.Null(result.Event);
    }
}
