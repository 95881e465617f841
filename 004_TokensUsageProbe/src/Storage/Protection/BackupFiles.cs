using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TokensUsage.Probe.Storage.Protection;

/// <summary>
/// Names, places and writes the database's backup copies: a folder "backups" beside the database.
/// </summary>
public static class BackupFiles
{
    public const string DirectoryName = "backups";

    /// <summary>Prefix of the periodic copies, the ones that are rotated.</summary>
    public const string PeriodicPrefix = "periodic-";

    public const string Extension = ".db";

    public static string DirectoryFor(string databasePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath))!, DirectoryName);

    /// <summary>For example "pre-migration-v2-to-v4-20250102-030405.db".</summary>
    public static string PreMigrationName(int fromVersion, int toVersion, DateTimeOffset localNow) =>
        string.Create(CultureInfo.InvariantCulture,
            $"pre-migration-v{fromVersion}-to-v{toVersion}-{localNow:yyyyMMdd-HHmmss}{Extension}");

    /// <summary>For example "periodic-20250102-030405.db".</summary>
    public static string PeriodicName(DateTimeOffset localNow) =>
        string.Create(CultureInfo.InvariantCulture, $"{PeriodicPrefix}{localNow:yyyyMMdd-HHmmss}{Extension}");

    /// <summary>
    /// Writes a consistent copy of the database to <paramref name="targetPath"/> with VACUUM INTO,
    /// through a connection that leaves the source's journal mode as it is. The copy is written
    /// under a temporary name and moved into place, so a half-written file never looks like a backup.
    /// </summary>
    public static async Task CreateAsync(SqliteDatabase database, string targetPath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        string temporary = targetPath + ".tmp";
        File.Delete(temporary);

        await using (SqliteConnection connection = await database.OpenWithoutWalAsync(cancellationToken))
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "VACUUM INTO @target;";
            command.Parameters.AddWithValue("@target", temporary);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        File.Move(temporary, targetPath, overwrite: true);
    }
}
