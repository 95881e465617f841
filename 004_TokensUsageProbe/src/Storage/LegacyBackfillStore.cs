using System.Globalization;
using Dapper;

namespace TokensUsage.Probe.Storage;

/// <summary>
/// Binds the shared v1 claude rows to the legacy data source without trusting any stored file
/// path and without resurrecting a default the owner removed.
/// </summary>
public sealed class LegacyBackfillStore
{
    private readonly UsageDatabase _usageDatabase;

    /// <summary>Creates the store over the shared database.</summary>
    public LegacyBackfillStore(UsageDatabase usageDatabase)
    {
        ArgumentNullException.ThrowIfNull(usageDatabase);
        _usageDatabase = usageDatabase;
    }

    /// <summary>
    /// Binds once: a later removal of the legacy source leaves the binding and the minted v1
    /// events in place, and a conflicting id is reported rather than overwritten.
    /// </summary>
    public async ValueTask<LegacyBindResult> TryBindAsync(
        string dataSourceId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _usageDatabase
            .OpenConnectionAsync(cancellationToken);

        var sourceExists = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT EXISTS(SELECT 1 FROM data_sources WHERE id = @Id)
            """,
            new { Id = dataSourceId },
            cancellationToken: cancellationToken));
        // Refuses to bind an id that no data source row carries, so the meta key never points at
        // nothing.
        if (sourceExists == 0)
        {
            return LegacyBindResult.Missing;
        }

        // Stored as invariant-culture Unix milliseconds, so the text never depends on the host
        // locale.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            .ToString(CultureInfo.InvariantCulture);
        // Both meta rows go in one statement with DO NOTHING on conflict, so an existing binding
        // is never overwritten; a nonzero count means this call wrote it.
        var bound = await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO meta (key, value)
            VALUES ('legacy_data_source_id', @Id), ('legacy_backfill_at', @Now)
            ON CONFLICT(key) DO NOTHING
            """,
            new { Id = dataSourceId, Now = now },
            cancellationToken: cancellationToken));
        if (bound > 0)
        {
            return LegacyBindResult.Bound;
        }

        // Nothing was inserted, so the key already existed; rereading it tells a repeat of the
        // same id apart from a different id already bound.
        var stored = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value FROM meta WHERE key = 'legacy_data_source_id'",
            cancellationToken: cancellationToken));
        // A null stored value also lands here and is reported as Conflict.
        return stored == dataSourceId
            ? LegacyBindResult.AlreadyBound
            : LegacyBindResult.Conflict;
    }
}

/// <summary>Outcome of binding the legacy data source.</summary>
public enum LegacyBindResult
{
    /// <summary>The binding was recorded.</summary>
    Bound,

    /// <summary>That data source was already the legacy one.</summary>
    AlreadyBound,

    /// <summary>A different data source is already the legacy one.</summary>
    Conflict,

    /// <summary>No data source has that id.</summary>
    Missing,
}
