using System.Collections.Concurrent;
using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;
using TokensUsage.Contracts;

namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// Narrows queries over usage events to a data source, account, tool and/or provider:
/// Condition renders the matching SQL predicate and Parameters carries its values.
/// </summary>
internal readonly record struct SourceFilter(
    long? DataSourceId,
    long? AccountId,
    string? Tool = null,
    string? Provider = null)
{
    public static SourceFilter None => new(null, null);

    // An unnamed int must keep meaning a data source id for every existing caller.
    public static implicit operator SourceFilter(long? dataSourceId) => new(dataSourceId, null);

    public bool IsEmpty => DataSourceId is null && AccountId is null && Tool is null && Provider is null;

    public object Parameters => new
    {
        DataSourceId,
        AccountId,
        Tool,
        Provider,
    };

    /// <param name="periodScan">
    /// Prefixes the data-source column with a unary plus so SQLite does not use its index for
    /// it, leaving the caller's period predicate to drive the scan.
    /// </param>
    public string Condition(string events = "usage_events", bool periodScan = false)
    {
        var conditions = new List<string>(4);
        if (DataSourceId is not null)
            conditions.Add($"{(periodScan ? "+" : "")}{events}.data_source_id = @DataSourceId");
        if (AccountId is not null)
            conditions.Add(
                $"""
                EXISTS (
                    SELECT 1 FROM data_source_accounts dsa
                    WHERE dsa.data_source_id = {events}.data_source_id
                      AND dsa.account_id = @AccountId
                      AND ({events}.timestamp_utc >= dsa.valid_from_utc OR dsa.valid_from_utc = (
                            SELECT MIN(f.valid_from_utc) FROM data_source_accounts f
                            WHERE f.data_source_id = dsa.data_source_id))
                      AND (dsa.valid_to_utc IS NULL OR {events}.timestamp_utc < dsa.valid_to_utc))
                """);
        if (Tool is not null)
        {
            conditions.Add(
                $"{(periodScan ? "+" : "")}{events}.data_source_id IN (SELECT ds.id FROM data_sources ds WHERE ds.tool = @Tool)");
        }

        if (Provider is not null)
            conditions.Add($"{events}.provider = @Provider");

        // With no filter the predicate is "1 = 1", so it can still be placed after WHERE.
        return conditions.Count == 0 ? "1 = 1" : string.Join(" AND ", conditions);
    }

    /// <summary>
    /// Returns an empty string when there is no filter, so it can be appended to an existing WHERE
    /// clause.
    /// </summary>
    public string AndCondition(string events = "usage_events", bool periodScan = false) =>
        IsEmpty ? "" : " AND " + Condition(events, periodScan);
}
