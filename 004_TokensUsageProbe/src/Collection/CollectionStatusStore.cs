using TokensUsage.Contracts;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Holds one data source's collection status and its per-file errors. Every read and write goes
/// through _gate, so the snapshot, the error map and the ignore store always change together.
/// </summary>
public sealed class CollectionStatusStore
{
    public const int MaxErrors = 50;

    private readonly Lock _gate = new();
    private readonly IgnoredErrorStore? _ignored;
    /// <summary>
    /// Keyed by path with ordinal comparison: a second error for the same file replaces the first
    /// instead of adding a row.
    /// </summary>
    private readonly Dictionary<string, FileError> _errors = new(StringComparer.Ordinal);
    private CollectionStatusSnapshot _snapshot;
    /// <summary>
    /// Version of the ignore store the current snapshot was built from; a mismatch means another
    /// writer changed ignores since then.
    /// </summary>
    private int _ignoredVersion;
    public CollectionStatusStore(
        long dataSourceId,
        string rootPath,
        IgnoredErrorStore? ignored = null)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        _ignored = ignored;

        _snapshot = Initial(dataSourceId, rootPath);
    }

    public static CollectionStatusSnapshot Initial(long dataSourceId, string rootPath) =>
        new(
            dataSourceId,
            rootPath,
            CollectionState.Idle,
            null,
            null,
            0,
            0,
            null,
            0,
            0,
            0,
            [],
            null,
            null);

    public CollectionStatusSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                // Ignores can change without passing through this class, so the snapshot is
                // rebuilt lazily here when the store's version has moved.
                if (_ignored is not null && _ignored.Version != _ignoredVersion)
                    _snapshot = WithErrors(_snapshot);

                return _snapshot;
            }
        }
    }

    internal void Update(Func<CollectionStatusSnapshot, CollectionStatusSnapshot> change)
    {
        lock (_gate)
        {
            // The callback runs under the lock, so it must not call back into this store.
            _snapshot = WithErrors(change(_snapshot));
        }
    }

    internal void SetError(FileError error)
    {
        lock (_gate)
        {
            _errors[error.Path] = error;
            // The ignore store sees the new error first, so the rebuild below already knows
            // whether it is still ignored.
            _ignored?.Reconcile(_snapshot.DataSourceId, error);
            _snapshot = WithErrors(_snapshot);
        }
    }

    internal void ClearError(string path)
    {
        lock (_gate)
        {
            // Forgotten even when no error is held for the path, so a stale ignore cannot outlive
            // a file that is now clean.
            _ignored?.Forget(_snapshot.DataSourceId, path);
            if (_errors.Remove(path))
                _snapshot = WithErrors(_snapshot);
        }
    }

    internal IgnoreOutcome Ignore(string path, string code, long? line)
    {
        lock (_gate)
        {
            // An ignore claims to refer to one specific problem situation,
            // which the file's path, code and line identify. Should that
            // situation already be gone, has changed since the client read
            // the catalogue, or the deployment was not set up for this, the
            // change is not honoured — never applied to whichever problem
            // happens to occupy that path now.
            if (_ignored is null
                || !_errors.TryGetValue(path, out var error)
                || !string.Equals(error.Code, code, StringComparison.Ordinal)
                || error.Line != line)
            {
                return IgnoreOutcome.NotFound;
            }

            return _ignored.Add(_snapshot.DataSourceId, error) ? IgnoreOutcome.Changed : IgnoreOutcome.Unchanged;
        }
    }

    internal IgnoreOutcome Unignore(string path, string code, long? line)
    {
        lock (_gate)
        {
            // `_ignored` is the same single authority `Current` reads from,
            // so a change to it is what the next snapshot reflects.
            return _ignored is not null && _ignored.Remove(_snapshot.DataSourceId, path, code, line)
                ? IgnoreOutcome.Changed
                : IgnoreOutcome.NotFound;
        }
    }

    internal FileError? GetError(string path)
    {
        lock (_gate)
            return _errors.GetValueOrDefault(path);
    }

    /// <summary>
    /// Keeps errors for present log files so the rescan that detected a change
    /// cannot erase the problem it just discovered. Errors for deleted or no
    /// longer seen files disappear.
    /// </summary>
    internal void RetainErrors(IReadOnlySet<string> existingPaths)
    {
        lock (_gate)
        {
            List<string> obsolete = _errors.Keys.Where(k => !existingPaths.Contains(k)).ToList();
            foreach (string path in obsolete)
                _errors.Remove(path);

            // An empty set is skipped, so a scan that saw no files never wipes every ignore.
            if (existingPaths.Count > 0)
                _ignored?.ForgetMissing(_snapshot.DataSourceId, existingPaths);

            if (obsolete.Count > 0)
                _snapshot = WithErrors(_snapshot);
        }
    }

    private CollectionStatusSnapshot WithErrors(CollectionStatusSnapshot snapshot)
    {
        // Recorded before the rebuild, so Current stops rebuilding until the store changes again.
        _ignoredVersion = _ignored?.Version ?? 0;

        // One list, in two stated orders. Active troubles stay where they have
        // always been newest first — the order a reader checks them in, and
        // the one a single-deployment caller keeps seeing, which it still is,
        // over the whole list, when nothing is ignored. Ignored ones do not
        // compete for that attention, so they sort after the active ones, as
        // longest-quiet listed last: the order in which someone deciding what
        // to clear up would look at them.
        var errors = _errors.Values
            .Select(e => _ignored?.IsIgnored(snapshot.DataSourceId, e) == true ? e with { Ignored = true } : e)
            .ToList();

        // The counts cover all errors, even those cut off by MaxErrors below; e.g. 60 active
        // errors give FilesWithErrors 60 and 50 listed.
        var ignored = errors.Count(e => e.Ignored);

        return snapshot with
        {
            FilesWithErrors = errors.Count - ignored,
            FilesIgnored = ignored,
            Errors = errors
                .OrderBy(e => e.Ignored)
                .ThenByDescending(e => e.LastSeenAt)
                .ThenBy(e => e.Path, StringComparer.Ordinal)
                .Take(MaxErrors)
                .ToList()
        };
    }
}
