/*
 * Makes one pass over the candidate rows streamed by UsageQueries, classifies each one through
 * RequestMapper and skips rows that carry no expensive flag. A row with several flags feeds each
 * matching accumulator. Top rows normally come from the stream, filtered by include. When
 * includeAllRows is set, they come instead from a separate GetTopEventsAsync query after the
 * stream, and the stream then only builds the summaries.
 */
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Requests;

/// <summary>
/// Streams the expensive-request candidates of a period once, summing the one-hour-cache,
/// fast and large-Haiku flags and collecting up to <c>limit</c> matching rows.
/// </summary>
internal sealed class ExpensiveScanner(UsageQueries queries, RequestMapper mapper)
{
    public async Task<ScanResult> ScanAsync(
        PeriodRange range,
        Func<Classified, bool> include,
        int limit,
        bool includeAllRows,
        SourceFilter source,
        CancellationToken ct,
        bool needSummaries = true)
    {
        var oneHour = new Accumulator(ExpensiveFilter.CacheWrite1h);
        var fast = new Accumulator(ExpensiveFilter.FastMode);
        var haiku = new Accumulator(ExpensiveFilter.HaikuOver100k);
        var top = new List<Classified>();

        await foreach (var row in queries.StreamExpensiveCandidatesAsync(range, source, ct))
        {
            var classified = mapper.Classify(row);
            if (!classified.AnyExpensive)
            {
                continue;
            }

            if (classified.OneHour)
            {
                oneHour.Add(classified, mapper);
            }

            if (classified.Fast)
            {
                fast.Add(classified, mapper);
            }

            if (classified.HaikuOver100k)
            {
                haiku.Add(classified, mapper);
            }

            // Keeps the first rows in stream order that pass include, up to limit. A limit of zero
            // or less keeps none.
            if (!includeAllRows && top.Count < limit && include(classified))
            {
                top.Add(classified);
            }

            // Without summaries there is nothing left to gather once the rows are in.
            if (!needSummaries && !includeAllRows && top.Count >= limit)
            {
                // The break happens only when summaries are not needed. Otherwise the whole stream
                // is read so the flag totals cover the entire period.
                break;
            }
        }

        if (includeAllRows)
        {
            // These rows are classified but not checked against include or AnyExpensive.
            var rows = await queries.GetTopEventsAsync(range, limit, source, ct);
            top.AddRange(rows.Select(mapper.Classify));
        }

        return new ScanResult(oneHour.ToSummary(), fast.ToSummary(), haiku.ToSummary(), top);
    }

    /// <summary>Running totals for one flag: priced spend, request count and the summed baselines.</summary>
    private sealed class Accumulator(ExpensiveFilter condition)
    {
        private long _nanos;
        private int _requests;
        private decimal _baseline;
        private int _baselines;

        public void Add(Classified c, RequestMapper mapper)
        {
            _requests++;
            // Every flagged request is counted, but its cost is added only when its status is not
            // Unpriced, and a null cost adds 0.
            _nanos += RequestMapper.StatusOf(c.Row) != CostStatus.Unpriced ? c.Row.CostNanos ?? 0 : 0;

            // Only requests that yield a baseline add to it, so the baseline total can cover fewer
            // requests than _requests.
            if (mapper.Baseline(c, condition) is { } baseline)
            {
                _baseline += baseline;
                _baselines++;
            }
        }

        /// <summary>
        /// With no baselines the summary carries null instead of 0, so a missing baseline stays
        /// distinct from a zero one.
        /// </summary>
        public FlagSummary ToSummary()
            => new(Money.FromNanos(_nanos), _requests, _baselines == 0 ? null : _baseline);
    }
}
