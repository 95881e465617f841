/*
 * Registers local storage as singletons in the service collection: a SQLite database whose file
 * path is resolved from configuration, a migrator, the repositories and a hosted service. When the
 * host starts, that service runs the migrator. A migration failure is logged as critical and
 * rethrown, so the host does not finish starting.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace TokensUsage.Probe.Storage;

public static class StorageServiceCollectionExtensions
{
    public static IServiceCollection AddLocalStorage(this IServiceCollection services, IConfiguration configuration)
    {
        // The factory below reads configuration only when the database is first resolved, so a
        // null is caught here at registration instead.
        ArgumentNullException.ThrowIfNull(configuration);

        services.AddSingleton(_ => new SqliteDatabase(DataDirectory.DatabasePath(DataDirectory.Resolve(configuration))));
        // TryAdd leaves any TimeProvider registered earlier in place and adds the system clock
        // only when none exists.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<DatabaseMigrator>();
        services.AddSingleton<UsageRepository>();
        services.AddSingleton<DataSourceRepository>();
        services.AddSingleton<AccountRepository>();
        services.AddSingleton<RateLimitRepository>();
        services.AddHostedService<DatabaseMigrationService>();
        return services;
    }
}

/// <summary>
/// Applies pending migrations before the host serves requests; refuses to start when the
/// database schema is newer than this build understands (contract §3.2).
/// </summary>
internal sealed class DatabaseMigrationService : IHostedService
{
    private readonly DatabaseMigrator _migrator;
    private readonly SqliteDatabase _database;
    private readonly ILogger<DatabaseMigrationService> _logger;

    public DatabaseMigrationService(DatabaseMigrator migrator, SqliteDatabase database, ILogger<DatabaseMigrationService> logger)
    {
        _migrator = migrator;
        _database = database;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _migrator.MigrateAsync(cancellationToken);
            _logger.LogInformation("Database ready at {DatabasePath} (schema version {Version})", _database.Path, Migrations.Latest);
        }
        catch (DatabaseVersionException exception)
        {
            // A version mismatch is logged with its own message; other failures fall through to
            // the generic handler, which names the database path.
            _logger.LogCritical(exception, "Refusing to start: {Message}", exception.Message);
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogCritical(exception, "Refusing to start: database migration failed at {DatabasePath}", _database.Path);
            throw;
        }
    }

    /// <summary>
    /// Stopping does nothing, since startup runs only the one-time migration.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
