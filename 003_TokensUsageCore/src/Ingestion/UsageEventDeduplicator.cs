/*
 * Keeps one UsageEvent per (Source, EventKey) pair, preferring the highest Revision. Add updates a
 * caller-owned dictionary in place, and Deduplicate runs Add over a sequence and returns the
 * winners in the order each key first appeared.
 */
namespace TokensUsage.Core.Ingestion;

public static class UsageEventDeduplicator
{
    /// <summary>
    /// Only a strictly greater revision replaces, so on equal revisions the event already held
    /// stays and the earliest one seen wins.
    /// </summary>
    public static bool Replaces(UsageEvent current, UsageEvent candidate)
        => candidate.Revision > current.Revision;

    /// <summary>Adds one event with stable replacement semantics.</summary>
    public static void Add(
        IDictionary<(string Source, string EventKey), UsageEvent> events,
        UsageEvent candidate)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(candidate);
        var key = (candidate.Source, candidate.EventKey);
        if (!events.TryGetValue(key, out var current) || Replaces(current, candidate))
        {
            events[key] = candidate;
        }
    }

    /// <summary>Resolves a bounded event collection without retaining replaced revisions.</summary>
    public static IReadOnlyList<UsageEvent> Deduplicate(IEnumerable<UsageEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var order = new List<(string Source, string EventKey)>();
        var winners = new Dictionary<(string Source, string EventKey), UsageEvent>();
        foreach (var candidate in events)
        {
            var key = (candidate.Source, candidate.EventKey);
            // Order is fixed when a key is first seen, so events A rev 1, B rev 1, A rev 3 yield A
            // rev 3, then B rev 1.
            if (!winners.ContainsKey(key))
            {
                order.Add(key);
            }

            Add(winners, candidate);
        }

        return order.Select(key => winners[key]).ToList();
    }
}
