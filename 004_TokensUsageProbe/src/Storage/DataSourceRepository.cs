/*
 * Reads and writes the SQLite data_sources table through Dapper, and maps each row through the
 * private Row class into a DataSourceRecord. Every write first takes the database write gate, then
 * opens its own connection, and most writes run their steps in one transaction. Root paths are
 * reduced to a per-tool comparison key so the same folder is stored only once per tool.
 * DeleteAsync and the read-only GetDeleteBlockerAsync share one guard routine, so both give the
 * same verdicts.
 */
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace TokensUsage.Probe.Storage;

public sealed class DataSourceRepository
{
    /// <summary>
    /// Id of the row that BindLegacyAsync fills in; that row counts as bound once its root_path is
    /// non-null.
    /// </summary>
    public const long LegacyDataSourceId = 1;
    /// <summary>
    /// Compared ordinally and case-sensitively, so an origin of "manual" would not pass the delete
    /// guard.
    /// </summary>
    public const string ManualOrigin = "Manual";

    /// <summary>
    /// The column aliases match Row's property names so Dapper can map them; callers append their
    /// own WHERE or ORDER BY.
    /// </summary>
    private const string Select = """
        SELECT id AS Id, tool AS Tool, root_path AS RootPath, label AS Label, origin AS Origin, enabled AS Enabled,
               created_utc AS CreatedUtc, updated_utc AS UpdatedUtc
        FROM data_sources
        """;

    /// <summary>
    /// Supplies both connections and the write gate that serializes writers.
    /// </summary>
    private SqliteDatabase database;
    /// <summary>
    /// Every stored timestamp comes from this clock through Now.
    /// </summary>
    private TimeProvider clock;

    public DataSourceRepository(SqliteDatabase database, TimeProvider clock)
    {
        this.database = database;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<DataSourceRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Each call opens its own connection, which is disposed when the method returns.
        await using var connection = await database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<Row>(
            new CommandDefinition(Select + " ORDER BY id", cancellationToken: cancellationToken));
        return rows.Select(r => r.ToModel()).ToList();
    }

    public async Task<DataSourceRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var row = await connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(Select + " WHERE id = @id", new { id }, cancellationToken: cancellationToken));
        return row?.ToModel();
    }

    public async Task<LegacyBindResult> BindLegacyAsync(string rootPath, string label, string origin, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootPath);

        // The gate is taken before the connection opens and is held until the method returns.
        using var gate = await database.EnterWriteAsync(cancellationToken);
        await using var connection = await database.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        // The check and the update run in one transaction under the write gate, so only
        // one binding wins; later callers see AlreadyBound.
        var legacy = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            Select + " WHERE id = @id", new { id = LegacyDataSourceId }, transaction, cancellationToken: cancellationToken));
        if (legacy is null)
        {
            // The early returns never commit; disposing the uncommitted transaction discards it,
            // and nothing has been written by then.
            return LegacyBindResult.Missing;
        }
        if (legacy.RootPath is not null)
        {
            return LegacyBindResult.AlreadyBound;
        }

        // The conflict count covers every row of the same tool, so a path already used by another
        // source blocks the binding.
        var key = DataSourcePaths.ComparisonKey(rootPath);
        var conflicts = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM data_sources WHERE tool = @tool AND root_key = @key",
            new { tool = legacy.Tool, key }, transaction, cancellationToken: cancellationToken));
        if (conflicts > 0)
        {
            return LegacyBindResult.Conflict;
        }

        // Repeating root_path IS NULL in the UPDATE keeps the write tied to the unbound state that
        // was just checked.
        await connection.ExecuteAsync(new CommandDefinition("""
            UPDATE data_sources
            SET root_path = @rootPath, root_key = @key, label = @label, origin = @origin, updated_utc = @now
            WHERE id = @id AND root_path IS NULL
            """, new { rootPath, key, label, origin, now = Now(), id = LegacyDataSourceId }, transaction,
            cancellationToken: cancellationToken));
        await transaction.CommitAsync(cancellationToken);
        return LegacyBindResult.Bound;
    }

    /// Creates the row unless one already exists for (tool, key) — in which case that
    /// existing row comes back and nothing is updated. This is what keeps a re-scan
    /// from undoing a user's rename or disable.
    public async Task<DataSourceAddResult> AddIfMissingAsync(
        string tool,
        string rootPath,
        string label,
        string origin,
        bool enabled = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(tool);
        ArgumentException.ThrowIfNullOrEmpty(rootPath);
        ArgumentException.ThrowIfNullOrEmpty(label);

        // The key and timestamp are computed before waiting on the gate, so created_utc records
        // the time of the call.
        var key = DataSourcePaths.ComparisonKey(rootPath);
        var now = Now();

        using var gate = await database.EnterWriteAsync(cancellationToken);
        await using var connection = await database.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        // If a row with the same tool and root_key exists, DO NOTHING skips the insert and
        // RETURNING yields no row, so inserted comes back null. This relies on a unique constraint
        // over those columns. Enabled is written as 1 or 0.
        var inserted = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition("""
            INSERT INTO data_sources (tool, root_path, root_key, label, origin, enabled, created_utc, updated_utc)
            VALUES (@tool, @rootPath, @key, @label, @origin, @enabled, @now, @now)
            ON CONFLICT (tool, root_key) DO NOTHING
            RETURNING id AS Id, tool AS Tool, root_path AS RootPath, label AS Label, origin AS Origin,
                      enabled AS Enabled, created_utc AS CreatedUtc, updated_utc AS UpdatedUtc
            """, new { tool, rootPath, key, label, origin, enabled = enabled ? 1 : 0, now },
            transaction, cancellationToken: cancellationToken));

        var result = inserted is not null
            ? new DataSourceAddResult(inserted.ToModel(), Created: true)
            : new DataSourceAddResult((await connection.QuerySingleAsync<Row>(new CommandDefinition(
                    Select + " WHERE tool = @tool AND root_key = @key", new { tool, key },
                    transaction, cancellationToken: cancellationToken))).ToModel(),
                Created: false);

        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    public async Task<DataSourceRecord?> UpdateAsync(long id, string? label, bool? enabled, CancellationToken cancellationToken = default)
    {
        // This is a single statement with no explicit transaction. A null id match returns no row,
        // so the method returns null.
        using var gate = await database.EnterWriteAsync(cancellationToken);
        await using var connection = await database.OpenAsync(cancellationToken);

        // COALESCE keeps a column when its argument is null. For example, label null and enabled
        // false sets only enabled to 0. updated_utc changes even when both are null.
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition("""
            UPDATE data_sources
            SET label = COALESCE(@label, label),
                enabled = COALESCE(@enabled, enabled),
                updated_utc = @now
            WHERE id = @id
            RETURNING id AS Id, tool AS Tool, root_path AS RootPath, label AS Label, origin AS Origin,
                      enabled AS Enabled, created_utc AS CreatedUtc, updated_utc AS UpdatedUtc
            """, new { label, enabled = enabled is null ? (int?)null : enabled.Value ? 1 : 0, now = Now(), id },
            cancellationToken: cancellationToken));
        return row?.ToModel();
    }

    /// Deletes a source together with its checkpoints and binding memory. A row whose
    /// origin is not Manual can never be deleted — auto sources come back on
    /// the next scan anyway, and a source with token events holds history the user
    /// never decided to throw away.
    public async Task<DataSourceDeleteResult> DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        using var gate = await database.EnterWriteAsync(cancellationToken);
        await using var connection = await database.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        // The guard runs inside the transaction and under the gate, so it sees the same state the
        // deletes act on.
        var blocked = await FindDeleteBlockerAsync(connection, transaction, id, cancellationToken);
        if (blocked is not null)
        {
            return blocked.Value;
        }

        // Dependent rows go first, then the source row. All three deletes commit together, or none
        // take effect.
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM file_checkpoints WHERE data_source_id = @id", new { id }, transaction,
            cancellationToken: cancellationToken));
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM data_source_accounts WHERE data_source_id = @id", new { id }, transaction,
            cancellationToken: cancellationToken));
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM data_sources WHERE id = @id", new { id }, transaction, cancellationToken: cancellationToken));

        await transaction.CommitAsync(cancellationToken);
        return DataSourceDeleteResult.Deleted;
    }

    /// Mirrors <see cref="DeleteAsync"/>'s guard conditions with no writes: the same
    /// id NotFound / origin NotManual / HasEvents checks, answered as a preflight
    /// before anything is deleted.
    public async Task<DataSourceDeleteResult?> GetDeleteBlockerAsync(long id, CancellationToken cancellationToken = default)
    {
        // There is no gate and no transaction here, so the answer can change before a later
        // DeleteAsync call, which checks again.
        await using var connection = await database.OpenAsync(cancellationToken);
        return await FindDeleteBlockerAsync(connection, null, id, cancellationToken);
    }

    /// <summary>
    /// Returns null when deletion may proceed. The checks run in order, so a missing id gives
    /// NotFound before origin or events are looked at. For example, a Manual row with one usage
    /// event gives HasEvents.
    /// </summary>
    private static async Task<DataSourceDeleteResult?> FindDeleteBlockerAsync(
        System.Data.IDbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        long id,
        CancellationToken cancellationToken)
    {
        var origin = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT origin FROM data_sources WHERE id = @id", new { id }, transaction,
            cancellationToken: cancellationToken));
        // QuerySingleOrDefault yields null when no row has this id.
        if (origin is null)
        {
            return DataSourceDeleteResult.NotFound;
        }
        if (!string.Equals(origin, ManualOrigin, StringComparison.Ordinal))
        {
            return DataSourceDeleteResult.NotManual;
        }

        // EXISTS returns 0 or 1, so any positive count means at least one event.
        var hasEvents = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM usage_events WHERE data_source_id = @id)", new { id }, transaction,
            cancellationToken: cancellationToken));
        return hasEvents > 0 ? DataSourceDeleteResult.HasEvents : null;
    }

    /// <summary>
    /// Only sources with at least one usage event appear as keys. A source with no events is absent
    /// from the dictionary rather than zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, DataSourceStats>> GetStatsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<(long DataSourceId, long EventCount, long LastUtc)>(
            new CommandDefinition(
                "SELECT data_source_id, COUNT(*), MAX(timestamp_utc) FROM usage_events GROUP BY data_source_id",
                cancellationToken: cancellationToken));
        // GROUP BY makes each data_source_id unique, so ToDictionary meets no duplicate keys.
        return rows.ToDictionary(
            r => r.DataSourceId,
            r => new DataSourceStats(r.EventCount, DateTimeOffset.FromUnixTimeMilliseconds(r.LastUtc)));
    }

    /// <summary>
    /// Milliseconds since the Unix epoch; one second after the epoch gives 1000.
    /// </summary>
    private long Now() => clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The storage shape Dapper fills. Enabled and timestamps stay as SQLite integers until ToModel
    /// converts them.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; set; }
        public string Tool { get; set; } = "";
        public string? RootPath { get; set; }
        public string Label { get; set; } = "";
        public string Origin { get; set; } = "";
        public long Enabled { get; set; }
        public long CreatedUtc { get; set; }
        public long UpdatedUtc { get; set; }

        /// <summary>
        /// Any nonzero Enabled maps to true, so a stored 2 reads as enabled.
        /// </summary>
        public DataSourceRecord ToModel() => new(
            Id, Tool, RootPath, Label, Origin,
            Enabled != 0,
            DateTimeOffset.FromUnixTimeMilliseconds(CreatedUtc),
            DateTimeOffset.FromUnixTimeMilliseconds(UpdatedUtc));
    }
}
