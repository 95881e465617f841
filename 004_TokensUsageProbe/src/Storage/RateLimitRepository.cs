using Dapper;
using Microsoft.Data.Sqlite;

namespace TokensUsage.Probe.Storage;

/// <summary>Janelas de plafão por conta: transporta a leitura crua e observada do plafão, sem alhear
/// unidades -- só cruza com o custo o feito posterior do polling.</summary>
public sealed record RateLimitReading(
    long AccountId,
    string Window,
    double UsedPercentage,
    DateTimeOffset? ResetsAt,
    DateTimeOffset Observed);

/// <summary>
/// Writes go through the database write section, while reads open their own connection without it.
/// Every instant is stored as Unix milliseconds.
/// </summary>
public sealed class RateLimitRepository
{
    private readonly SqliteDatabase database;

    public RateLimitRepository(SqliteDatabase database) => this.database = database;

    /// <summary>Valor mais recente vence; uma leitura mais antiga correspondente ao mesmo janela não apaga o atual
    /// (`WHERE` do `ON CONFLICT` DO UPDATE abaixo), espelhando a observação mais recente vence do snapshot Rust (D34).
    /// MAX(used_percentage) subsume a leitura atrasada da janela fechada que o Rust nunca grava (filtra antes).</summary>
    public async Task<bool> UpsertAsync(RateLimitReading reading, CancellationToken cancellationToken = default)
    {
        // Checked before entering the write section, so a null argument fails without waiting
        // behind other writers.
        ArgumentNullException.ThrowIfNull(reading);
        using (await database.EnterWriteAsync(cancellationToken))
        {
            await using SqliteConnection connection = await database.OpenAsync(cancellationToken);
            // The conflict WHERE decides whether an update happens at all. The row updates when
            // both reset times are null, or when the incoming reset is equal to or later than the
            // stored one. An incoming null against a stored reset, or an earlier reset, leaves the
            // row untouched. `IS` treats two nulls as equal, which `=` does not. Example: stored
            // 40% with reset R, then incoming 35% with R, keeps 40%. Incoming 5% with a later
            // reset replaces it with 5%. observed_utc never moves backwards.
            int affected = await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO account_rate_limits (account_id, window, used_percentage, resets_at_utc, observed_utc)
                VALUES (@AccountId, @Window, @UsedPercentage, @ResetsAt, @Observed)
                ON CONFLICT (account_id, window) DO UPDATE SET
                    used_percentage = CASE
                        WHEN excluded.resets_at_utc IS account_rate_limits.resets_at_utc
                            THEN MAX(excluded.used_percentage, account_rate_limits.used_percentage)
                        ELSE excluded.used_percentage END,
                    resets_at_utc = excluded.resets_at_utc,
                    observed_utc = MAX(excluded.observed_utc, account_rate_limits.observed_utc)
                WHERE (excluded.resets_at_utc IS NULL AND account_rate_limits.resets_at_utc IS NULL)
                   OR (excluded.resets_at_utc IS NOT NULL
                       AND (account_rate_limits.resets_at_utc IS NULL
                            OR excluded.resets_at_utc >= account_rate_limits.resets_at_utc))
                """,
                new
                {
                    reading.AccountId,
                    reading.Window,
                    reading.UsedPercentage,
                    ResetsAt = reading.ResetsAt?.ToUnixTimeMilliseconds(),
                    Observed = reading.Observed.ToUnixTimeMilliseconds()
                },
                cancellationToken: cancellationToken));
            // False when the conflict WHERE rejected the reading and no row changed.
            return affected > 0;
        }
    }

    public async Task<IReadOnlyList<RateLimitReading>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken);
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT account_id AS AccountId, window AS Window, used_percentage AS UsedPercentage,
                   resets_at_utc AS ResetsAtUtc, observed_utc AS ObservedUtc
            FROM account_rate_limits
            ORDER BY account_id, window
            """,
            cancellationToken: cancellationToken));
        // FromUnixTimeMilliseconds yields offset zero, so the instants come back in UTC whatever
        // offset the caller stored.
        return rows.Select(r => new RateLimitReading(
            r.AccountId,
            r.Window,
            r.UsedPercentage,
            r.ResetsAtUtc is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
            DateTimeOffset.FromUnixTimeMilliseconds(r.ObservedUtc))).ToList();
    }

    /// <summary>Instante da leitura mais recente entre todas as janelas e contas, ou null se não houver nenhuma
    /// (alimenta `janelasUpdated` no projeto).</summary>
    public async Task<DateTimeOffset?> GetLastObservedAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken);
        // MAX over an empty table yields one NULL row, hence the nullable type and the null
        // result.
        long? ms = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT MAX(observed_utc) FROM account_rate_limits",
            cancellationToken: cancellationToken));
        return ms is { } value ? DateTimeOffset.FromUnixTimeMilliseconds(value) : null;
    }

    /// <summary>
    /// The column aliases in the SELECT must match these parameter names for Dapper to map them.
    /// </summary>
    private sealed record Row(long AccountId, string Window, double UsedPercentage, long? ResetsAtUtc, long ObservedUtc);
}
