using System.Text.Json;
using Microsoft.Extensions.Logging;
using TokensUsage.Contracts;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// The file errors the user chose to ignore, shared by every source and kept in a file beside
/// the database. An ignore names one problem: the source, the file's relative path, the error
/// code and the first line; once the file's error differs, the ignore no longer applies and is
/// dropped. <see cref="Version"/> moves on every change, so status stores rebuild lazily.
/// </summary>
public sealed class IgnoredErrorStore
{
    private const string FileName = "ignored-errors.json";

    private readonly record struct Entry(long DataSourceId, string Path, string Code, long? Line);

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private readonly HashSet<Entry> _entries = [];
    private int _version;

    public IgnoredErrorStore(string path, ILogger logger)
    {
        _path = path;
        _logger = logger;
        try
        {
            if (File.Exists(path))
            {
                _entries.UnionWith(JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(path)) ?? []);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable list starts empty: the errors show again rather than stopping the Probe.
            _logger.LogWarning("The ignored-error list could not be read ({ErrorType}); starting empty", ex.GetType().Name);
        }
    }

    /// <summary>The list's file for a database at <paramref name="databasePath"/>.</summary>
    public static string PathFor(string databasePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath)) ?? ".", FileName);

    public int Version
    {
        get { lock (_gate) { return _version; } }
    }

    public bool IsIgnored(long dataSourceId, FileError error)
    {
        lock (_gate) { return _entries.Contains(new Entry(dataSourceId, error.Path, error.Code, error.Line)); }
    }

    /// <summary>Adds an ignore for this error; false when it was already ignored.</summary>
    public bool Add(long dataSourceId, FileError error)
    {
        lock (_gate) { return Change(() => _entries.Add(new Entry(dataSourceId, error.Path, error.Code, error.Line))); }
    }

    /// <summary>Removes the ignore naming exactly this problem; false when there was none.</summary>
    public bool Remove(long dataSourceId, string path, string code, long? line)
    {
        lock (_gate) { return Change(() => _entries.Remove(new Entry(dataSourceId, path, code, line))); }
    }

    /// <summary>A file's error changed or recurred: an ignore of a different problem on it is dropped.</summary>
    public void Reconcile(long dataSourceId, FileError error)
    {
        lock (_gate)
        {
            Change(() => _entries.RemoveWhere(e => e.DataSourceId == dataSourceId && e.Path == error.Path
                && (e.Code != error.Code || e.Line != error.Line)) > 0);
        }
    }

    /// <summary>The file is clean again: any ignore on it is dropped.</summary>
    public void Forget(long dataSourceId, string path)
    {
        lock (_gate) { Change(() => _entries.RemoveWhere(e => e.DataSourceId == dataSourceId && e.Path == path) > 0); }
    }

    /// <summary>Drops the source's ignores of files no longer present.</summary>
    public void ForgetMissing(long dataSourceId, IReadOnlySet<string> existingPaths)
    {
        lock (_gate)
        {
            Change(() => _entries.RemoveWhere(e => e.DataSourceId == dataSourceId && !existingPaths.Contains(e.Path)) > 0);
        }
    }

    // Runs under _gate; saves the list and moves the version only when something changed.
    private bool Change(Func<bool> change)
    {
        if (!change()) { return false; }
        _version++;
        try
        {
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(_entries.ToList()));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The change holds in memory for this run.
            _logger.LogWarning("The ignored-error list could not be saved ({ErrorType})", ex.GetType().Name);
        }
        return true;
    }
}
