using Microsoft.Extensions.Logging;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Records which provider account a source is using, once per recognized change of the
/// observation file. The fingerprint (path, presence, size, UTC timestamp) is compared before
/// reading: a change that does not affect the result attempts neither a read nor an upsert.
/// <c>_handled</c> is the fingerprint last acted on: an unreadable file is retried while it
/// stays unrecognized (the account usually arrives moments after the change). State lives in
/// memory and restarts unknown after a restart, which only costs one redundant upsert per tool.
/// </summary>
internal sealed class AccountObserver(
    long dataSourceId,
    string rootPath,
    IUsageSourceAdapter adapter,
    AccountRepository accounts,
    IClaudeEnvironment environment,
    ILogger logger)
{
    private readonly record struct Fingerprint(
        string Path,
        bool Exists,
        long Length,
        DateTime LastWriteUtc);

    // What the last processed read found: a healthy state is logged once, not every cycle.
    private enum Observed { Unknown, Linked, NoAccount, Unreadable, DatabaseFailure }

    private Observed _last = Observed.Unknown;
    private Fingerprint? _handled;

    public async Task ObserveAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var fingerprint = TryFingerprint();
        // Both must be non-null to skip: an unknown fingerprint never counts as already handled.
        if (fingerprint is not null && fingerprint == _handled)
        {
            return;
        }

        // Clearing first means a failed or throwing pass leaves no fingerprint behind, so the next
        // tick reads again even if the file is unchanged.
        _handled = null;
        if (await ObserveCoreAsync(cancellationToken))
        {
            // A null fingerprint is stored as null, so a source whose path cannot be resolved is
            // read on every tick.
            _handled = fingerprint;
        }
    }

    // The change signature: adapter failures (path resolution, file system) simply skip the
    // comparison instead of breaking collection; the next tick retries.
    private Fingerprint? TryFingerprint()
    {
        try
        {
            var path = adapter.AccountFilePath(rootPath, environment);
            if (path is null)
            {
                return null;
            }

            var info = new FileInfo(path);
            // A missing file gets a fixed fingerprint (length 0, default timestamp), so its
            // absence is handled once and a later creation counts as a change.
            return info.Exists
                ? new Fingerprint(path, true, info.Length, info.LastWriteTimeUtc)
                : new Fingerprint(path, false, 0, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private async Task<bool> ObserveCoreAsync(CancellationToken cancellationToken)
    {
        AccountReadResult result;
        try
        {
            result = adapter.ReadAccount(rootPath, environment);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is kept, never its message, so file content cannot
            // reach the log.
            result = new AccountReadResult(null, AccountReadStatus.Unreadable, ex.GetType().Name);
        }

        var account = result.Account;
        if (account is null)
        {
            var state = result.Status == AccountReadStatus.Unreadable
                ? Observed.Unreadable
                : Observed.NoAccount;
            if (Transition(state))
            {
                if (state == Observed.Unreadable)
                {
                    logger.LogWarning(
                        "Source {DataSourceId}: the account file could not be read ({ErrorType}); keeping the current account",
                        dataSourceId, result.ErrorType ?? "unknown");
                }
                else
                {
                    logger.LogInformation("Source {DataSourceId}: no account found", dataSourceId);
                }
            }

            // Unreadable is worth retrying (the file is usually still being rewritten); a
            // settled absence stays recognized until the file changes.
            return state != Observed.Unreadable;
        }

        try
        {
            var observation = await accounts.ObserveAsync(
                dataSourceId, adapter.Tool.ToString(), account.ExternalId,
                account.OrganizationId, account.BillingType, cancellationToken);
            switch (observation)
            {
                // A switch is always logged, even when the state was already Linked, because it
                // opens a new interval.
                case AccountObservation.Switched:
                    _last = Observed.Linked;
                    logger.LogInformation("Source {DataSourceId}: the account changed; new interval opened", dataSourceId);
                    break;
                case AccountObservation.Linked:
                    if (Transition(Observed.Linked))
                    {
                        logger.LogInformation("Source {DataSourceId}: account linked", dataSourceId);
                    }
                    break;
                // Unchanged after a restart or a failure logs once; repeated Unchanged reads stay
                // quiet.
                case AccountObservation.Unchanged:
                    if (Transition(Observed.Linked))
                    {
                        logger.LogInformation("Source {DataSourceId}: account read again", dataSourceId);
                    }
                    break;
                case AccountObservation.SourceMissing:
                    // Usage collection deactivates the source; no account row can be written.
                    Transition(Observed.NoAccount);
                    return false;
            }

            // Covers every case that breaks out of the switch, so a successful upsert always
            // leaves the state Linked.
            _last = Observed.Linked;
            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general catch so cancellation is not logged as a database
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            if (Transition(Observed.DatabaseFailure))
            {
                logger.LogWarning(
                    "Source {DataSourceId}: could not record the account ({Failure}); retrying next cycle",
                    dataSourceId, SourceCollector.Describe(ex));
            }

            // False keeps _handled null, so the same fingerprint is attempted again next cycle.
            return false;
        }
    }

    /// <summary>
    /// Returns true only on a real change of state; callers log only then, which keeps steady
    /// states to one log line.
    /// </summary>
    private bool Transition(Observed next)
    {
        if (_last == next)
        {
            return false;
        }

        _last = next;
        return true;
    }
}
