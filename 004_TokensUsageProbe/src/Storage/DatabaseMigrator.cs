using System.Data.Common;
using Microsoft.Data.Sqlite;
using TokensUsage.Probe.Storage.Protection;

namespace TokensUsage.Probe.Storage;

/// <summary>
/// Applies the ordered migrations, snapshotting the file first whenever an existing database has to be
/// rewritten — a schema change is not reversible, so this is the one point of no return.
/// </summary>
public sealed class DatabaseMigrator(
    SqliteDatabase database,
    TimeProvider? clock = null,
    IReadOnlyList<Migration>? migrations = null)
{
    private readonly SqliteDatabase _database = database;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly IReadOnlyList<Migration> _migrations = migrations ?? Migrations.All;

    /// <summary>
    /// Assumes the list is sorted by ascending version and non-empty; an empty list would throw
    /// here.
    /// </summary>
    private int Latest => _migrations[^1].Version;

    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        // A throwaway connection reads the version BEFORE any WAL setting is applied: flipping the journal
        // mode on an old database is itself the on-disk change the backup has to precede.
        SqliteConnection? probe = await _database.OpenWithoutWalAsync(cancellationToken);
        int initial;
        try
        {
            // A newer file is refused here, before the backup or any write touches it.
            initial = await ReadUserVersionAsync(probe, transaction: null, cancellationToken);
            EnsureSupported(initial);
        }
        finally
        {
            // A null probe would pass null into the version read, which reaches CreateCommand on
            // it.
            if (probe is not null)
            {
                await probe.DisposeAsync();
            }
        }

        // Only an existing, older database is backed up: version 0 is a fresh or empty file with
        // nothing to preserve, and a current one needs no rewrite.
        if (initial is > 0 && initial < Latest)
        {
            string backupName = BackupFiles.PreMigrationName(initial, Latest, _clock.GetLocalNow());
            await BackupFiles.CreateAsync(
                _database,
                Path.Combine(BackupFiles.DirectoryFor(_database.Path), backupName),
                cancellationToken);
        }

        SqliteConnection connection = await _database.OpenAsync(cancellationToken);
        try
        {
            // Each migration runs in its own transaction, so a failure leaves the file at the last
            // committed version and a rerun resumes from there.
            foreach (Migration migration in _migrations)
            {
                await using SqliteTransaction transaction = connection.BeginTransaction();
                // The version is re-read inside the transaction rather than trusted from the
                // probe, so a concurrent migrator that already advanced the file makes this one
                // skip instead of reapplying.
                int current = await ReadUserVersionAsync(connection, transaction, cancellationToken);
                EnsureSupported(current);
                if (current >= migration.Version)
                {
                    continue;
                }

                await using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                // Setting user_version in the same batch as the schema change means both commit
                // together or neither does.
                command.CommandText = $"{migration.Sql}\nPRAGMA user_version = {migration.Version};";
                await command.ExecuteNonQueryAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    private void EnsureSupported(int found)
    {
        if (found > Latest)
        {
            throw new DatabaseVersionException(found, Latest, _database.Path);
        }
    }

    private static async Task<int> ReadUserVersionAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version;";
        object? scalar = await command.ExecuteScalarAsync(cancellationToken);
        // A database that never set user_version reports 0, which counts as unmigrated.
        return Convert.ToInt32(scalar);
    }
}

/// <summary>
/// The file was written by a newer tool. Refusing, rather than proceeding on an unknown schema, is the
/// only way to keep a downgrade from corrupting the store.
/// </summary>
public sealed class DatabaseVersionException(int foundVersion, int supportedVersion, string path)
    : Exception($"The database at '{path}' is at schema version {foundVersion}; this build supports version {supportedVersion}. " +
                "Run the repository's current version of the tool instead of downgrading in place.")
{
    public int FoundVersion { get; } = foundVersion;

    public int SupportedVersion { get; } = supportedVersion;
}
