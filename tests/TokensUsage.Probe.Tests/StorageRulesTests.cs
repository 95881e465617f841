using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TokensUsage.Probe.Hosting;
using TokensUsage.Probe.Storage;
using TokensUsage.Probe.Storage.Protection;
using TokensUsage.Probe.Tests.Infrastructure;

namespace TokensUsage.Probe.Tests;

/// <summary>The rules under storage, protection and the file log.</summary>
public sealed class StorageRulesTests
{
    /// <summary>
    /// Two[..n] keeps the first n migrations and stands for an older schema: Two[..1] stops at
    /// version 1.
    /// </summary>
    private static readonly Migration[] Two =
    [
        new(1, "one", "CREATE TABLE a (x INTEGER);"),
        new(2, "two", "CREATE TABLE b (y INTEGER);"),
    ];

    /// <summary>
    /// Case (1, 1): migrating to version 1 and then with both migrations gives one copy, named
    /// pre-migration-v1-to-v2- and still at version 1.
    /// </summary>
    [Theory]
    [InlineData(0, 0)] // a fresh file has nothing to keep
    [InlineData(1, 1)] // an older file is copied before it is rewritten
    [InlineData(2, 0)] // a current file is left alone
    public async Task Migrating_backs_up_only_an_older_database(int startVersion, int backups)
    {
        var database = new SqliteDatabase(Path.Combine(ProbeProcess.NewDirectory("db"), "tokens-usage.db"));
        if (startVersion > 0)
        {
            await new DatabaseMigrator(database, migrations: Two[..startVersion]).MigrateAsync();
        }

        await new DatabaseMigrator(database, migrations: Two).MigrateAsync();

        string directory = BackupFiles.DirectoryFor(database.Path);
        // With no backup taken the folder may not exist, which counts as zero copies.
        string[] copies = Directory.Exists(directory) ? Directory.GetFiles(directory) : [];
        Assert.Equal(backups, copies.Length);
        foreach (string copy in copies)
        {
            Assert.StartsWith("pre-migration-v1-to-v2-", Path.GetFileName(copy));
            Assert.Equal(1L, await UserVersionAsync(copy));
        }

        Assert.Equal(2L, await UserVersionAsync(database.Path));
    }

    [Fact]
    public async Task A_newer_database_is_refused()
    {
        var database = new SqliteDatabase(Path.Combine(ProbeProcess.NewDirectory("db"), "tokens-usage.db"));
        await new DatabaseMigrator(database, migrations: Two).MigrateAsync();

        // Once the file is at version 2, a migrator that knows only version 1 must throw instead
        // of running.
        await Assert.ThrowsAsync<DatabaseVersionException>(() => new DatabaseMigrator(database, migrations: Two[..1]).MigrateAsync());
    }

    [Fact]
    public async Task The_write_gate_admits_one_writer_at_a_time()
    {
        var database = new SqliteDatabase(Path.Combine(ProbeProcess.NewDirectory("db"), "tokens-usage.db"));
        IDisposable first = await database.EnterWriteAsync();
        // The second request is started but not awaited, while the first still holds the gate.
        Task<IDisposable> second = database.EnterWriteAsync();
        // The 100 ms pause gives a wrongly admitted second writer time to complete.
        await Task.Delay(100);
        Assert.False(second.IsCompleted);

        first.Dispose();
        (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }

    [Fact]
    public async Task Periodic_backups_keep_the_newest_seven()
    {
        var database = new SqliteDatabase(Path.Combine(ProbeProcess.NewDirectory("db"), "tokens-usage.db"));
        await new DatabaseMigrator(database, migrations: Two).MigrateAsync();
        string directory = BackupFiles.DirectoryFor(database.Path);
        Directory.CreateDirectory(directory);
        // Eight placeholder periodic files plus the backup taken below make nine, so keeping seven
        // removes the two oldest.
        for (int day = 1; day <= 8; day++)
        {
            File.WriteAllText(Path.Combine(directory, BackupFiles.PeriodicName(new DateTimeOffset(2020, 1, day, 0, 0, 0, TimeSpan.Zero))), "");
        }

        DatabaseProtection protection = Protection(database);
        await protection.BackupNowAsync(CancellationToken.None);

        Assert.Equal(7, protection.Backup.Kept);
        Assert.Null(protection.Backup.LastErrorCode);
        // The new backup copies the migrated database, so it reads version 2.
        Assert.Equal(2L, await UserVersionAsync(protection.Backup.LastBackupFile!));
        // The file checked here is the second oldest, which must be gone along with the oldest.
        Assert.False(File.Exists(Path.Combine(directory, "periodic-20200102-000000.db")));
    }

    [Fact]
    public async Task A_failed_backup_reports_its_code()
    {
        var database = new SqliteDatabase(Path.Combine(ProbeProcess.NewDirectory("db"), "tokens-usage.db"));
        await new DatabaseMigrator(database, migrations: Two).MigrateAsync();
        // A file where the backup folder belongs.
        File.WriteAllText(BackupFiles.DirectoryFor(database.Path), "");

        DatabaseProtection protection = Protection(database);
        await protection.BackupNowAsync(CancellationToken.None);

        // With a file where the backup folder belongs, the backup fails with "io-error" and never
        // sets LastBackupAt.
        Assert.Equal("io-error", protection.Backup.LastErrorCode);
        Assert.Null(protection.Backup.LastBackupAt);
    }

    [Fact]
    public void The_file_log_starts_with_the_data_directory_and_keeps_seven_days()
    {
        string logs = ProbeProcess.NewDirectory("logs");
        // Local time is used because the expected log names are built from the local date.
        DateTime today = DateTime.Now;
        // At 8 days old this file is past the 7-day retention, while the 6-day file stays.
        string old = Path.Combine(logs, $"probe-{today.AddDays(-8):yyyyMMdd}.log");
        string recent = Path.Combine(logs, $"probe-{today.AddDays(-6):yyyyMMdd}.log");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");

        // The file is read only after the provider is disposed.
        using (var provider = new FileLoggerProvider(logs, null, 7, "/data"))
        {
            provider.CreateLogger("Test").LogWarning("hello {Name}", "probe");
        }

        string[] lines = File.ReadAllLines(Path.Combine(logs, $"probe-{today:yyyyMMdd}.log"));
        Assert.Equal("Data directory: /data", lines[0]);
        // The template's {Name} is filled with "probe", giving "hello probe" after the level and
        // category.
        Assert.EndsWith("[Warning] Test: hello probe", lines[1]);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    /// <summary>
    /// Protection runs with no known cleanup period, the system clock and a logger that discards
    /// output.
    /// </summary>
    private static DatabaseProtection Protection(SqliteDatabase database) =>
        new(database, new NoRetention(), TimeProvider.System, NullLogger<DatabaseProtection>.Instance);

    private static async Task<long> UserVersionAsync(string path)
    {
        // Pooling=False keeps no pooled connection holding the file after this connection is
        // disposed.
        await using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        await connection.OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return (long)(await command.ExecuteScalarAsync())!;
    }

    private sealed class NoRetention : IHistoryRetentionSource
    {
        /// <summary>
        /// Null means no tool reports a cleanup period.
        /// </summary>
        public Task<int?> GetShortestCleanupPeriodDaysAsync(CancellationToken cancellationToken) => Task.FromResult<int?>(null);
    }
}
