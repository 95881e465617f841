using Microsoft.Data.Sqlite;

namespace TokensUsage.Probe.Storage;

/// <summary>
/// The one SQLite file of the probe: opens connections (WAL, busy timeout) and owns the single
/// write gate of the process, since SQLite allows only one writer at a time.
/// </summary>
public sealed class SqliteDatabase
{
    /// <summary>How long a connection waits on a lock held by another connection.</summary>
    private const int BusyTimeoutMilliseconds = 5000;

    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly string _connectionString;

    public SqliteDatabase(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = BusyTimeoutMilliseconds / 1000,
        }.ToString();
    }

    public string Path { get; }

    /// <summary>An open connection in WAL mode with the busy timeout set.</summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default) =>
        await RunPragmaAsync(await OpenWithoutWalAsync(cancellationToken), "PRAGMA journal_mode = WAL;",
            open: false, cancellationToken);

    /// <summary>
    /// An open connection that leaves the file's journal mode untouched, for reading an old file
    /// before anything rewrites it.
    /// </summary>
    public Task<SqliteConnection> OpenWithoutWalAsync(CancellationToken cancellationToken = default)
    {
        string? directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return RunPragmaAsync(new SqliteConnection(_connectionString),
            $"PRAGMA busy_timeout = {BusyTimeoutMilliseconds};", open: true, cancellationToken);
    }

    private static async Task<SqliteConnection> RunPragmaAsync(
        SqliteConnection connection, string pragma, bool open, CancellationToken cancellationToken)
    {
        try
        {
            if (open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = pragma;
            await command.ExecuteNonQueryAsync(cancellationToken);
            return connection;
        }
        catch (SqliteException) when (cancellationToken.IsCancellationRequested)
        {
            // An interrupted open is a cancellation, not a storage failure.
            await connection.DisposeAsync();
            throw new OperationCanceledException(cancellationToken);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>Waits for the write gate; disposing the result releases it.</summary>
    public async Task<IDisposable> EnterWriteAsync(CancellationToken cancellationToken = default)
    {
        await _writeGate.WaitAsync(cancellationToken);
        return new Release(_writeGate);
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
