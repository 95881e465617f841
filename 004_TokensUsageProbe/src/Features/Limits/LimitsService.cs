using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Accounts;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Limits;

/// <summary>
/// Derives per-account weekly usage against the subscription's 7-day cap and the current
/// 5-hour block's spend/time, from aggregated probe data <i>and</i> the locally recorded
/// quantitative limit data (captured by the optional statusline hook).
///
/// The calendar week looks back a fixed 7 days from the provider's own reset moment, and
/// falls back to the plan's weekly periodicity only before the provider has reported one.
/// The 5-hour window is reconstructed only within a matching local work chain, so usage
/// before a long inactivity gap never inflates the current block.
/// </summary>
internal sealed class LimitsService(
    AccountRepository accounts,
    RateLimitRepository rateLimits,
    LimitsQueries queries,
    PeriodResolver periods,
    TimeProvider clock)
{
    /// <summary>
    /// Minimum span the chain lookup reads back from the current moment, even when the week
    /// started more recently, so a chain begun before the week start is still seen.
    /// </summary>
    static readonly TimeSpan MinChainLookBack = TimeSpan.FromDays(2);

    /// <summary>
    /// How far each backward step of the chain reconstruction reaches: two days is nearly
    /// eight blocks, and a multiple of a day so the step stays timezone-free.
    /// </summary>
    static readonly TimeSpan ChainLookBackStep = TimeSpan.FromDays(2);

    /// <summary>
    /// The ceiling on that backward look, keeping the lookup's work bounded no matter how
    /// long a machine has stayed off.
    /// </summary>
    static readonly TimeSpan MaxChainLookBack = TimeSpan.FromDays(14);

    /// <summary>Only Claude Code is tracked.</summary>
    static readonly string ClaudeCodeTool = DataSourceTool.ClaudeCode.ToString();

    /// <summary>
    /// Builds one entry per Claude Code account, honouring the filter's account id; accounts with
    /// no usage, block or official reading at all are left out.
    /// </summary>
    public async Task<LimitsResponse> GetAsync(SourceFilter filter, CancellationToken ct)
    {
        // Every derived value in this request is measured against this single instant, so week,
        // block and official readings stay mutually consistent.
        var now = clock.GetUtcNow();
        DateOnly today = periods.Today;

        // Official data is Claude Code's: an empty result says so instead of pairing ccusage
        // subscription estimates with another tool's API-priced spend.
        if (filter.Tool is not null &&
            !string.Equals(filter.Tool, ClaudeCodeTool, StringComparison.Ordinal))
        {
            return new LimitsResponse(today, now, System.Array.Empty<AccountLimits>());
        }

        var metas = await accounts.GetAllAsync(ct);
        var readings = await rateLimits.GetAllAsync(ct);
        // A lookup returns an empty sequence for accounts with no readings, so OfficialAt yields
        // null rather than failing.
        var byAccount = readings.ToLookup(r => r.AccountId);

        var entries = new List<AccountLimits>();
        foreach (AccountRecord account in metas.Where(a =>
            a.Tool == ClaudeCodeTool &&
            (filter.AccountId is not { } id || a.Id == id)))
        {
            AccountLimits? entry = await BuildAsync(
                account, filter with { AccountId = account.Id },
                OfficialAt(byAccount[account.Id], now), now, ct);
            if (entry is not null) entries.Add(entry);
        }

        return new LimitsResponse(today, now, entries);
    }

    /// <summary>
    /// Mounts the official readings that are still ahead of <paramref name="now"/> into the
    /// per-window frame the response uses, or <c>null</c> while none has been recorded.
    /// </summary>
    internal static OfficialLimits? OfficialAt(
        IEnumerable<RateLimitReading> readings, DateTimeOffset now)
    {
        // Only readings whose reset is still in the future count; a reading whose reset has passed
        // describes a window that is already over.
        OfficialWindow? Frame(string name) => readings
            .Where(r => r.Window == name && r.ResetsAt is { } resets && resets > now)
            .Select(r => new OfficialWindow(r.UsedPercentage, r.ResetsAt, r.Observed))
            .FirstOrDefault();

        OfficialWindow? fiveHour = Frame("five_hour");
        OfficialWindow? sevenDay = Frame("seven_day");
        // Null only when neither window has a live reading, which lets BuildAsync treat "no
        // official data" as a single case.
        return fiveHour is null && sevenDay is null ? null : new OfficialLimits(fiveHour, sevenDay);
    }

    /// <returns><c>null</c> when the account has no recorded data at all.</returns>
    async Task<AccountLimits?> BuildAsync(
        AccountRecord account, SourceFilter filter, OfficialLimits? official,
        DateTimeOffset now, CancellationToken ct)
    {
        long nowMs = now.ToUnixTimeMilliseconds();
        // Reads must cover the current moment; the bound is exclusive.
        long endMs = nowMs + 1;

        WeekWindow window;
        // A provider-reported weekly reset wins over the configured weekday anchor; the week is
        // the 7 days ending at it, e.g. a reset at Mon 10:00 gives a week starting the previous
        // Mon 10:00.
        if (official?.SevenDay?.ResetsAt is { } weekReset)
        {
            window = new WeekWindow(weekReset.AddDays(-7), weekReset, ResetInformed: true);
        }
        else
        {
            window = WeeklyWindows.Resolve(
                now, clock.LocalTimeZone, account.WeeklyResetDay, account.WeeklyResetMinute);
        }

        AccountPlan plan = AccountPlans.FromText(account.Plan);
        // Nullable: an unknown plan yields null, and only a definite true builds a block.
        bool? hasLimit = AccountPlans.HasFiveHourLimit(plan);

        FiveHourBlockEstimate? block = hasLimit == true
            ? await BuildBlockAsync(window,
                new SourceFilter(null, account.Id, null, null), filter, now, ct)
            : null;

        long startMs = window.Start.ToUnixTimeMilliseconds();
        UsageTotals allWeek = await queries.GetTotalsAsync(startMs, endMs, filter, false, ct);
        // Checked before the second query so an account with nothing recorded costs a single read.
        if (allWeek.Requests == 0 && block is null && official is null) return null;

        UsageTotals subscriptionWeek = await queries.GetTotalsAsync(
            startMs, endMs, filter, true, ct);
        var week = new WeekEstimate(window.Start, window.NextReset, window.ResetInformed,
            LimitsMath.Meter(allWeek, window, now),
            LimitsMath.Meter(subscriptionWeek, window, now));

        return new AccountLimits(account.Id, account.Label, plan, hasLimit, block, week, official);
    }

    async Task<FiveHourBlockEstimate?> BuildBlockAsync(
        WeekWindow window,
        SourceFilter chainFilter, SourceFilter spendFilter,
        DateTimeOffset now, CancellationToken ct)
    {
        long nowMs = now.ToUnixTimeMilliseconds();
        List<long>? chain = await ReadChainAsync(window, chainFilter, now, ct);
        // No chain, or a chain whose last block has already ended, means there is no current block
        // to report.
        if (chain is null || FiveHourBlocks.Active(chain, nowMs) is not { } active) return null;

        UsageTotals blockSpend = await queries.GetTotalsAsync(
            active.StartMs, nowMs + 1, spendFilter, false, ct);
        DateTimeOffset start = DateTimeOffset.FromUnixTimeMilliseconds(active.StartMs);
        DateTimeOffset end = DateTimeOffset.FromUnixTimeMilliseconds(active.EndMs);

        (decimal perHour, long projected) = LimitsMath.BlockRate(blockSpend, now - start);
        return new FiveHourBlockEstimate(
            start, end, blockSpend,
            perHour, projected,
            (int)Math.Ceiling((end - now).TotalMinutes));
    }

    /// <summary>
    /// The timestamps of the work chain the current moment belongs to: every message, for
    /// any tool, within the span chained Claude Code ever covered. <c>null</c> when nothing
    /// was ever recorded there, so no block is fabricated.
    /// </summary>
    /// <remarks>
    /// The lookback spans at least <see cref="MinChainLookBack"/>, or back to the week start
    /// when that is earlier, and never beyond <see cref="MaxChainLookBack"/>. While no gap is
    /// seen and the message just before the read span lies within a block length of the
    /// earliest one read, the walk steps further back until the real boundary is seen.
    /// </remarks>
    async Task<List<long>?> ReadChainAsync(
        WeekWindow window,
        SourceFilter filter, DateTimeOffset now, CancellationToken ct)
    {
        long nowMs = now.ToUnixTimeMilliseconds();
        DateTimeOffset limit = now - MaxChainLookBack;
        // Reads back to whichever is earlier, the week start or two days ago, but never past the
        // 14-day ceiling.
        DateTimeOffset from = window.Start < now - MinChainLookBack ? window.Start : now - MinChainLookBack;
        if (from < limit) from = limit;

        IReadOnlyList<long> fetched = await queries.GetTimestampsAsync(
            from.ToUnixTimeMilliseconds(), nowMs + 1, filter, ct);
        var timestamps = new List<long>(fetched);

        // Each pass only runs while the read span shows no gap, so the true chain start may lie
        // earlier; the limit check bounds the number of passes.
        while (timestamps.Count > 0 && !FiveHourBlocks.HasGap(timestamps) && from > limit)
        {
            long? predecessor = await queries.GetPreviousTimestampAsync(
                from.ToUnixTimeMilliseconds(), filter, ct);
            // A predecessor five hours or more before the earliest message marks the boundary.
            if (predecessor is null || timestamps[0] - predecessor.Value >= FiveHourBlocks.LengthMs)
                break;

            DateTimeOffset newFrom = from - ChainLookBackStep;
            if (newFrom < limit) newFrom = limit;

            IReadOnlyList<long> olderFetched = await queries.GetTimestampsAsync(
                newFrom.ToUnixTimeMilliseconds(), from.ToUnixTimeMilliseconds(), filter, ct);
            // Older timestamps are prepended so the list stays in ascending order, which is what
            // timestamps[0] and HasGap rely on.
            timestamps.InsertRange(0, olderFetched);
            from = newFrom;
        }

        return timestamps.Count == 0 ? null : timestamps;
    }
}
