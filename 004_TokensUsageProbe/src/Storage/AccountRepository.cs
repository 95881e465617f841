/*
 * Keeps a library of accounts and a time-bounded history of which account each data source is
 * linked to, stored in SQLite through Dapper. Every method opens its own connection and maps raw
 * rows, whose timestamps are Unix milliseconds, into records. The two writers, ObserveAsync and
 * UpdateAsync, take the database write lock before opening their connection. ObserveAsync runs one
 * transaction that first upserts the account by (tool, external id) and then keeps, replaces or
 * closes the source's open link interval, the one whose end is null.
 */
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;

namespace TokensUsage.Probe.Storage;

/// <summary>Optional weekly billing-reset cycle of an account (both nullable, set together).</summary>
public sealed record WeeklyResetUpdate(int? Day, int? Minute);

/// <summary>Account identifiers needed to link a snapshot to the account history.</summary>
public sealed record AccountLink(long DataSourceId, long AccountId);

/// <summary>One validity interval of a data source to account link. ValidTo is null for the open interval.</summary>
public sealed record AccountInterval(long DataSourceId, long AccountId, DateTimeOffset ValidFrom, DateTimeOffset? ValidTo);

/// <summary>Durable account library and link-history access.</summary>
public sealed class AccountRepository(SqliteDatabase database, TimeProvider clock)
{
    /// <summary>
    /// Shared column list whose aliases match the Row property names, so Dapper can map by name.
    /// Callers append their own WHERE or ORDER BY. The RETURNING clause in UpdateAsync repeats
    /// these aliases and must be kept in step with them.
    /// </summary>
    private const string Select = """
        SELECT id AS Id, tool AS Tool, external_id AS ExternalId, organization_external_id AS OrganizationExternalId,
               billing_type AS BillingType, label AS Label, plan AS Plan, created_utc AS CreatedUtc,
               updated_utc AS UpdatedUtc, weekly_reset_dow AS WeeklyResetDay, weekly_reset_minute AS WeeklyResetMinute
        FROM accounts
        """;

    public async Task<IReadOnlyList<AccountRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        // Ordering by id gives callers a stable listing order.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(Select + " ORDER BY id",
            cancellationToken: cancellationToken));
        return rows.Select(r => r.ToModel()).ToList();
    }

    public async Task<AccountRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        // QuerySingleOrDefault yields null when no account has this id, and the method then
        // returns null.
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(Select + " WHERE id = @id",
            new { id }, cancellationToken: cancellationToken));
        return row?.ToModel();
    }

    public async Task<IReadOnlyList<AccountLink>> GetCurrentLinksAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        // Only rows with a null end are current links, returned in data source id order.
        var rows = await connection.QueryAsync<AccountLink>(new CommandDefinition("""
            SELECT data_source_id AS DataSourceId, account_id AS AccountId
            FROM data_source_accounts
            WHERE valid_to_utc IS NULL
            ORDER BY data_source_id
            """, cancellationToken: cancellationToken));
        return rows.ToList();
    }

    public async Task<IReadOnlyList<AccountInterval>> GetIntervalsAsync(long dataSourceId, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken);
        // Full history for one source, oldest first, with both bounds stored as Unix milliseconds.
        var rows = await connection.QueryAsync<IntervalRow>(new CommandDefinition("""
            SELECT data_source_id AS DataSourceId, account_id AS AccountId, valid_from_utc AS ValidFromUtc,
                   valid_to_utc AS ValidToUtc
            FROM data_source_accounts
            WHERE data_source_id = @dataSourceId
            ORDER BY valid_from_utc
            """, new { dataSourceId }, cancellationToken: cancellationToken));

        // Each bound becomes a UTC DateTimeOffset; a null end stays null and marks the interval
        // that is still open.
        return rows.Select(r => new AccountInterval(
            r.DataSourceId,
            r.AccountId,
            DateTimeOffset.FromUnixTimeMilliseconds(r.ValidFromUtc),
            r.ValidToUtc is { } to ? DateTimeOffset.FromUnixTimeMilliseconds(to) : null)).ToList();
    }

    /// <summary>
    /// Observe an account on a data source during a controlled detection cycle. Reuses the account for
    /// a known (tool, external id), refreshes its mutable fields, and closes its previous link before
    /// opening the new one so the source is never linked to two accounts at the same instant.
    /// </summary>
    public async Task<AccountObservation> ObserveAsync(long dataSourceId, string tool, string externalId,
        string? organizationExternalId, string? billingType, CancellationToken cancellationToken = default)
    {
        // Tool and external id together identify the account, so both are checked before any lock
        // or connection is taken.
        ArgumentException.ThrowIfNullOrEmpty(tool);
        ArgumentException.ThrowIfNullOrEmpty(externalId);
        // The instant is read once, before waiting on the lock, so every row written by this call
        // carries the same timestamp.
        var now = clock.GetUtcNow().ToUnixTimeMilliseconds();

        // Disposal runs in reverse order: the transaction, then the connection, then this lock.
        // Writes therefore stay serialised until the transaction has fully ended.
        using var writeLock = await database.EnterWriteAsync(cancellationToken);
        await using var connection = await database.OpenAsync(cancellationToken);
        // A non-deferred transaction, so SQLite takes its write lock at BEGIN rather than at the
        // first write. Any return before CommitAsync leaves the transaction uncommitted, and it is
        // discarded on dispose.
        await using var transaction = connection.BeginTransaction(false);

        // The data source must exist; otherwise the observation is deferred.
        var dataSourceLabel = await connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT label FROM data_sources WHERE id = @dataSourceId", new { dataSourceId },
            transaction: transaction, cancellationToken: cancellationToken));
        if (dataSourceLabel is null)
        {
            // Nothing has been written at this point, and the uncommitted transaction is simply
            // disposed.
            return AccountObservation.SourceMissing;
        }

        // The account row is created or refreshed before the link is examined, so the link logic
        // always has an account id to compare against.
        var accountId = await UpsertAccountAsync(connection, transaction, tool, externalId,
            organizationExternalId, billingType, dataSourceLabel, now, cancellationToken);

        // QuerySingleOrDefault throws if more than one open row exists, so this step relies on
        // each source having at most one interval with a null end.
        var open = await connection.QuerySingleOrDefaultAsync<OpenRow>(new CommandDefinition("""
            SELECT account_id AS AccountId, valid_from_utc AS ValidFrom FROM data_source_accounts
            WHERE data_source_id = @dataSourceId AND valid_to_utc IS NULL
            """, new { dataSourceId }, transaction: transaction, cancellationToken: cancellationToken));

        AccountObservation result;
        if (open is null)
        {
            // A source with no current link simply gets an open interval starting now.
            await OpenIntervalAsync(connection, transaction, dataSourceId, accountId, now, cancellationToken);
            result = AccountObservation.Linked;
        }
        else if (open.AccountId == accountId)
        {
            // No link row changes here, but the upsert above may still have refreshed the account,
            // and the commit below keeps that change.
            result = AccountObservation.Unchanged;
        }
        else
        {
            // Equality means the open interval began in this very millisecond, so closing it now
            // would give it zero width.
            if (now == open.ValidFrom)
            {
                // A zero-width interval is not allowed (the table refuses valid_to <= valid_from), so an
                // account that flips twice within the same instant is recorded against the one link.
                await connection.ExecuteAsync(new CommandDefinition("""
                    UPDATE data_source_accounts SET account_id = @accountId
                    WHERE data_source_id = @dataSourceId AND valid_to_utc IS NULL
                    """, new { accountId, dataSourceId }, transaction: transaction, cancellationToken: cancellationToken));
            }
            else
            {
                // The end must lie strictly after the start, even if the clock has stepped back.
                // With ValidFrom 1000 and now 990, closeAt is 1001; with now 1500, closeAt is
                // 1500.
                var closeAt = Math.Max(now, open.ValidFrom + 1);
                await connection.ExecuteAsync(new CommandDefinition("""
                    UPDATE data_source_accounts SET valid_to_utc = @at
                    WHERE data_source_id = @dataSourceId AND valid_to_utc IS NULL
                    """, new { at = closeAt, dataSourceId }, transaction: transaction, cancellationToken: cancellationToken));
                // The new interval starts at exactly the old end, so consecutive intervals abut
                // with no gap or overlap.
                await OpenIntervalAsync(connection, transaction, dataSourceId, accountId, closeAt, cancellationToken);
            }
            result = AccountObservation.Switched;
        }

        // Linked, Unchanged and Switched all reach the commit, which also saves any account
        // refresh made by the upsert.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>Operator-directed adjustment of the mutable library entry; identity is never rewritten.</summary>
    public async Task<AccountRecord?> UpdateAsync(long id, string? label, string? plan, WeeklyResetUpdate? weeklyReset = null,
        CancellationToken cancellationToken = default)
    {
        // A single statement needs no explicit transaction; the lock only serialises it with the
        // other writers.
        using var writeLock = await database.EnterWriteAsync(cancellationToken);
        await using var connection = await database.OpenAsync(cancellationToken);
        // COALESCE keeps the stored value when label or plan is null, so this call cannot clear
        // either one. A non-null weeklyReset writes both fields as given, so
        // WeeklyResetUpdate(null, null) clears the cycle, while a null weeklyReset leaves it
        // untouched. updated_utc is bumped whenever the id matches.
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition("""
            UPDATE accounts
            SET label = COALESCE(@label, label),
                plan = COALESCE(@plan, plan),
                weekly_reset_dow = CASE WHEN @setReset = 1 THEN @resetDay ELSE weekly_reset_dow END,
                weekly_reset_minute = CASE WHEN @setReset = 1 THEN @resetMinute ELSE weekly_reset_minute END,
                updated_utc = @now
            WHERE id = @id
            RETURNING id AS Id, tool AS Tool, external_id AS ExternalId,
                      organization_external_id AS OrganizationExternalId, billing_type AS BillingType,
                      label AS Label, plan AS Plan, created_utc AS CreatedUtc, updated_utc AS UpdatedUtc,
                      weekly_reset_dow AS WeeklyResetDay, weekly_reset_minute AS WeeklyResetMinute
            """,
            new
            {
                id,
                label,
                plan,
                now = clock.GetUtcNow().ToUnixTimeMilliseconds(),
                setReset = weeklyReset is not null ? 1 : 0,
                resetDay = weeklyReset?.Day,
                resetMinute = weeklyReset?.Minute,
            },
            cancellationToken: cancellationToken));
        // RETURNING yields the row after the update, or no row when the id matched nothing, which
        // becomes null here.
        return row?.ToModel();
    }

    /// <summary>
    /// Inserts an interval with a null end; the caller must already have closed any earlier open
    /// interval for this source.
    /// </summary>
    private static Task OpenIntervalAsync(DbConnection connection, DbTransaction transaction,
        long dataSourceId, long accountId, long from, CancellationToken cancellationToken)
    {
        return connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO data_source_accounts (data_source_id, account_id, valid_from_utc, valid_to_utc)
            VALUES (@dataSourceId, @accountId, @from, NULL)
            """, new { dataSourceId, accountId, from }, transaction: transaction, cancellationToken: cancellationToken));
    }

    // Account identity is (tool, external_id). A new account takes the data source's label as its
    // initial label and an unknown plan; a known account only has its organization and billing type
    // refreshed when a non-null observed value differs from what is on file.
    private static async Task<long> UpsertAccountAsync(DbConnection connection, DbTransaction transaction,
        string tool, string externalId, string? organizationExternalId, string? billingType,
        string initialLabel, long now, CancellationToken cancellationToken)
    {
        // Reads inside the caller's transaction so that the lookup and any following insert or
        // update act on the same state.
        var existing = await connection.QuerySingleOrDefaultAsync<ExistingRow>(new CommandDefinition(
            "SELECT id AS Id, organization_external_id AS Organization, billing_type AS Billing FROM accounts WHERE tool = @tool AND external_id = @externalId",
            new { tool, externalId }, transaction: transaction, cancellationToken: cancellationToken));

        if (existing is null)
        {
            // RETURNING id hands back the generated key, and created and updated both start at the
            // observation instant.
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition("""
                INSERT INTO accounts (tool, external_id, organization_external_id, billing_type, label, plan, created_utc, updated_utc)
                VALUES (@tool, @externalId, @organizationExternalId, @billingType, @initialLabel, 'unknown', @now, @now)
                RETURNING id
                """,
                new
                {
                    tool,
                    externalId,
                    organizationExternalId,
                    billingType,
                    initialLabel,
                    now,
                },
                transaction: transaction, cancellationToken: cancellationToken));
        }

        var id = existing.Id;
        var currentOrg = existing.Organization;
        var currentBilling = existing.Billing;

        // A null observed field inherits whatever is on file.
        var org = organizationExternalId ?? currentOrg;
        var billing = billingType ?? currentBilling;

        // Ordinal comparison, with the write made only on a real change, keeps updated_utc still
        // across repeated identical observations. Example: on file org "A" and billing null,
        // observed org null and billing "x": org stays "A", billing differs, so the row is
        // updated.
        if (!string.Equals(org, currentOrg, StringComparison.Ordinal) ||
            !string.Equals(billing, currentBilling, StringComparison.Ordinal))
        {
            await connection.ExecuteAsync(new CommandDefinition("""
                UPDATE accounts
                SET organization_external_id = @newOrganization, billing_type = @newBilling, updated_utc = @now
                WHERE id = @id
                """, new { newOrganization = org, newBilling = billing, now, id },
                transaction: transaction, cancellationToken: cancellationToken));
        }

        return id;
    }

    /// <summary>
    /// Row mirrors the Select aliases; timestamps stay raw milliseconds until ToModel converts
    /// them.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; init; }
        public string Tool { get; init; } = "";
        public string ExternalId { get; init; } = "";
        public string? OrganizationExternalId { get; init; }
        public string? BillingType { get; init; }
        public string Label { get; init; } = "";
        public string Plan { get; init; } = "unknown";
        public long CreatedUtc { get; init; }
        public long UpdatedUtc { get; init; }
        public int? WeeklyResetDay { get; init; }
        public int? WeeklyResetMinute { get; init; }

        /// <summary>
        /// Converts both timestamps from Unix milliseconds to UTC and passes the weekly reset
        /// fields through unchanged, nulls included.
        /// </summary>
        public AccountRecord ToModel() => new(
            Id, Tool, ExternalId, OrganizationExternalId, BillingType, Label, Plan,
            DateTimeOffset.FromUnixTimeMilliseconds(CreatedUtc),
            DateTimeOffset.FromUnixTimeMilliseconds(UpdatedUtc),
            WeeklyResetDay, WeeklyResetMinute);
    }

    /// <summary>
    /// Raw interval row; ValidToUtc is nullable because the open interval has no end yet.
    /// </summary>
    private sealed class IntervalRow
    {
        public long DataSourceId { get; init; }
        public long AccountId { get; init; }
        public long ValidFromUtc { get; init; }
        public long? ValidToUtc { get; init; }
    }

    /// <summary>
    /// Holds only the id and the two fields that the upsert compares and may refresh.
    /// </summary>
    private sealed class ExistingRow
    {
        public long Id { get; init; }
        public string? Organization { get; init; }
        public string? Billing { get; init; }
    }

    /// <summary>
    /// ValidFrom stays in milliseconds so it can be compared directly with the observation instant.
    /// </summary>
    private sealed class OpenRow
    {
        public long AccountId { get; init; }
        public long ValidFrom { get; init; }
    }
}
