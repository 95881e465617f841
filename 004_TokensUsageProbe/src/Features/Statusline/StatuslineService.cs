using Microsoft.Extensions.Options;
using TokensUsage.Contracts;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Statusline;

/// <summary>
/// One ingestion's result. Attributed is false when the transcript matched no source or no
/// account — a diagnostic the receiver logs and the panel can surface later; it never blocks.
/// </summary>
internal readonly record struct StatuslineOutcome(int Windows, bool Attributed, int Stored);

/// <summary>
/// Turns the statusline's <c>rate_limits</c> into gauge readings. Attribution is the spend
/// path's, inverted: the payload carries the <c>transcript_path</c> rather than being scoped by
/// it, and that path is matched against the registered Claude sources to find whose account
/// these limits belong to. A payload whose path matches nothing — a fork, a rerouted
/// <c>CLAUDE_CONFIG_DIR</c> — still stores nothing it cannot attribute.
/// </summary>
internal sealed class StatuslineService(DataSourceRepository sources,
    AccountRepository accounts, RateLimitRepository limits, TimeProvider clock,
    ILogger<StatuslineService> logger)
{
    /// <summary>
    /// Cached once as the enum's name, so the per-source filter compares plain strings against the
    /// stored Tool column.
    /// </summary>
    private static readonly string ClaudeCodeTool = DataSourceTool.ClaudeCode.ToString();
    /// <summary>
    /// Transcript paths longer than this are refused before any path API sees them, bounding the
    /// work one payload can cause.
    /// </summary>
    private const int MaxPathLength = 4096;

    /// <summary>
    /// A reset is kept only while it lies in a plausible band around the observation time: a
    /// little past — a just-passed reset whose redraw has not arrived — and at most the longest
    /// cycle ahead. A reset beyond the band is desync from the moment the display was drawn:
    /// Claude Desktop redraws the statusline only when its own state changes, so disk usage it
    /// is about to reset can sit on a screen for hours, and the reset it displays belongs to
    /// the cycle it just left. The windows are fixed by what Anthropic sells — 5 hours and
    /// 7 days — so so are the bands; readings the panel computes itself already refuse a stale
    /// reset the same way (RateLimitReading.UsedPercent), and this is the same rule at the door.
    /// </summary>
    private static readonly TimeSpan ResetPastTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The ten minutes over five hours leave room for clock skew between the reporting machine and
    /// this one; a reset at 5h05m ahead still passes.
    /// </summary>
    private static readonly TimeSpan FiveHourResetHorizon =
        TimeSpan.FromHours(5) + TimeSpan.FromMinutes(10);
    /// <summary>
    /// Any window name other than "five_hour" falls under this wider band, so an unknown window
    /// gets the seven-day horizon.
    /// </summary>
    private static readonly TimeSpan SevenDayResetHorizon = TimeSpan.FromDays(7) + TimeSpan.FromHours(1);

    public async Task<StatuslineOutcome> IngestAsync(StatuslinePayload payload, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var observed = clock.GetUtcNow();
        // Plausibility is filtered before anything else: an implausible band is dropped whether
        // or not the transcript resolves to an account.
        var windows = payload.Windows.Where(w => IsPlausible(w, observed)).ToList();
        // Starts as unattributed with nothing stored; it is replaced only when an account
        // resolves, so an empty filtered list never triggers the source lookup.
        var outcome = new StatuslineOutcome(windows.Count, false, 0);

        // Short-circuits on zero plausible windows, so a payload holding only stale resets costs
        // no database read.
        if (windows.Count > 0 && await ResolveAccountAsync(payload.TranscriptPath, ct) is { } accountId)
        {
            var stored = 0;
            foreach (var window in windows)
            {
                // A missing reset stays null rather than becoming epoch zero, which would read as
                // an already-passed reset.
                var reading = new RateLimitReading(accountId, window.Name, window.UsedPercentage,
                    window.ResetsAtMs is { } resetsAt ? DateTimeOffset.FromUnixTimeMilliseconds(resetsAt) : null,
                    observed);
                // Upsert may decline a reading (false), so Stored can be lower than Windows; the
                // count reports only rows actually written.
                if (await limits.UpsertAsync(reading, ct)) stored++;
            }

            outcome = new StatuslineOutcome(windows.Count, true, stored);
        }

        logger.LogDebug(
            "Statusline reading: windows={Windows}, attributed={Attributed}, stored={Stored}",
            outcome.Windows, outcome.Attributed, outcome.Stored);
        return outcome;
    }

    /// <summary>
    /// Whether a window's reset lies in its plausible band, judged against the instant the
    /// reading was taken. A window without a reset is always kept: there is nothing to judge,
    /// and the repository's concurrency rule still applies.
    /// </summary>
    private static bool IsPlausible(StatuslineWindow window, DateTimeOffset now)
    {
        // Keep windows that carry no reset timestamp.
        if (window.ResetsAtMs is not { } resetsAtMs) return true;
        var horizon = window.Name == "five_hour" ? FiveHourResetHorizon : SevenDayResetHorizon;
        var resetsAt = DateTimeOffset.FromUnixTimeMilliseconds(resetsAtMs);
        // Both ends are inclusive: a reset exactly five minutes past, or exactly at the horizon,
        // is kept.
        return resetsAt >= now - ResetPastTolerance && resetsAt <= now + horizon;
    }

    /// <summary>
    /// The account the transcript belongs to: among the enabled Claude Code sources whose history
    /// folder contains the path, the deepest wins (a root nested inside another is more specific),
    /// read at the active point of its timeline — the same rules as event attribution. Null when
    /// no source contains the path or the winner has no attributed account.
    /// </summary>
    private async Task<long?> ResolveAccountAsync(string? transcriptPath, CancellationToken ct)
    {
        // Relative paths are rejected outright: resolving them against this process's working
        // directory would match an arbitrary source.
        if (string.IsNullOrWhiteSpace(transcriptPath) || transcriptPath.Length > MaxPathLength ||
            transcriptPath.Contains('\0') || !Path.IsPathFullyQualified(transcriptPath))
            return null;
        string full;
        // GetFullPath collapses "." and ".." segments before the prefix test, so a path cannot
        // climb out of one history folder and still match it.
        try { full = DataSourcePaths.ComparisonKey(Path.GetFullPath(transcriptPath)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }

        DataSourceRecord? winner = null;
        var winnerLength = -1;
        foreach (var source in await sources.GetAllAsync(ct))
        {
            if (!source.Enabled || string.IsNullOrEmpty(source.RootPath) || source.Tool != ClaudeCodeTool)
                continue;
            // Mirror the policy StreamClaudeFilesAsync collects under — and its own resolution,
            // slash style included: ClaudeCodeSource json-escapes each projects path separately
            // before it becomes the project root, so the prefix must be the escaped history
            // path's, not the raw one's.
            var history = DataSourcePaths.ComparisonKey(RootPathGuard.Normalize(
                new ClaudeRoot(source.RootPath, false).ProjectsPath));
            // The trailing separator stops "/a/projects" from matching "/a/projects2/..."; it also
            // means a path equal to the history folder itself never matches.
            var prefix = history + Path.DirectorySeparatorChar;
            // Strictly longer prefixes win, so of two sources with the same history folder the
            // first one listed is kept.
            if (!full.StartsWith(prefix, StringComparison.Ordinal) || prefix.Length <= winnerLength)
                continue;
            winner = source;
            winnerLength = prefix.Length;
        }

        if (winner is null) return null;

        // At ingest time (~6 s), not at the report's historical instant: the panel's SQL turns
        // the observation into UTC ticks first, and a Local instant would sort against the wrong
        // text — see TimestampRules.
        var now = clock.GetUtcNow();
        foreach (var interval in await accounts.GetIntervalsAsync(winner.Id, ct))
        {
            // ValidFrom is inclusive and ValidTo exclusive, so at a boundary instant the later
            // interval owns the reading; a null ValidTo is open-ended.
            if (interval.ValidFrom <= now && (interval.ValidTo is null || now < interval.ValidTo))
                return interval.AccountId;
        }

        return null;
    }
}
