using System.Text.Json;

namespace TokensUsage.Probe.Tests.Infrastructure;

/// <summary>
/// One Probe process shared by the tests of the "probe" collection, started over a home holding a
/// Claude Code, a Codex and a Pi session written by hand, and waited for until all three are collected.
/// </summary>
public sealed class ProbeFixture : IAsyncLifetime
{
    public const string ClaudeSession = "11111111-1111-4111-8111-111111111111";
    public const string CodexSession = "22222222-2222-4222-8222-222222222222";
    public const string PiSession = "33333333-3333-4333-8333-333333333333";
    public const string CodexArchivedSession = "44444444-4444-4444-8444-444444444444";

    public ProbeProcess Probe { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        string home = ProbeProcess.NewDirectory("home");
        TestLogs.WriteClaude(home, "-work-demo", ClaudeSession,
            TestLogs.ClaudeLine(ClaudeSession, "req_1", 1200, 300),
            TestLogs.ClaudeLine(ClaudeSession, "req_2", 5000, 900));
        TestLogs.WriteCodex(home, "2025/01/01/rollout-a.jsonl", TestLogs.CodexSession(CodexSession, turns: [(2000, 400)]));
        TestLogs.WriteCodexArchive(home, "2025/01/02/rollout-b.jsonl.zst", TestLogs.CodexSession(CodexArchivedSession, turns: [(900, 100)]));
        TestLogs.WritePi(home, "--work-pi--", "session-a", TestLogs.PiSession(PiSession, responses: [("resp_1", 700, 120)]));
        Probe = await ProbeProcess.StartAsync(ProbeProcess.NewDirectory("data"), home);
        await ProbeProcess.Until(async () => (await ExportAsync()).Count == 5, "the five requests to be collected");
    }

    /// <summary>The requests of the default period, as <c>api/export?format=json</c> lists them.</summary>
    public async Task<List<JsonElement>> ExportAsync()
    {
        using JsonDocument document = JsonDocument.Parse(await Probe.Client.GetStringAsync("api/export?format=json"));
        return document.RootElement.EnumerateArray().Select(row => row.Clone()).ToList();
    }

    public async Task DisposeAsync() => await Probe.DisposeAsync();
}

[CollectionDefinition("probe")]
public sealed class ProbeCollection : ICollectionFixture<ProbeFixture>;
