namespace TokensUsage.Probe.Collection;

// A storage failure the collector should survive — logged and retried on the next cycle,
// instead of taking the host down. Carries the original exception for the diagnostics.
internal sealed class CollectionDatabaseException : Exception
{
    public CollectionDatabaseException(Exception inner)
        : base("Database operation failed during collection.", inner)
    {
    }
}

internal static class DatabaseGuard
{
    // Cancellation is rethrown as is and never wrapped; the storage layer already maps
    // a cancellation-caused SqliteException to cancellation.
    public static async Task<T> RunAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            throw new CollectionDatabaseException(ex);
        }
    }
}
