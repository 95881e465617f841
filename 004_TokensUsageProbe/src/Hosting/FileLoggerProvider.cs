/*
 * Every logger created here forwards to the provider's Write, which serializes under one lock,
 * picks the file for the current local day and appends one line plus any exception. The writer is
 * reopened when the day changes, and each reopen prunes files that are past the retention window.
 * IO and access failures are swallowed inside Write.
 */
using System.Globalization;
using System.IO;

namespace TokensUsage.Probe.Hosting;

/// <summary>
/// Writes the log to one file a day ("probe-yyyyMMdd.log") in <c>directory</c>, deleting files older
/// than the kept number of days. Each new file starts with the data directory it belongs to. Writing
/// is best-effort: a log that cannot be written never fails the caller.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    public const string FilePrefix = "probe-";
    public const string FileExtension = ".log";

    private readonly string _directory;
    private readonly TimeProvider _clock;
    private readonly int _retainedDays;
    private readonly string _dataDirectory;
    private readonly object _gate = new();
    /// <summary>
    /// Touched only under _gate; _day is the local date of the file _writer appends to.
    /// </summary>
    private StreamWriter? _writer;
    private DateOnly _day;

    public FileLoggerProvider(string directory, TimeProvider? clock, int retainedDays, string dataDirectory)
    {
        _directory = directory;
        _clock = clock ?? TimeProvider.System;
        _retainedDays = retainedDays;
        _dataDirectory = dataDirectory;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        lock (_gate)
        {
            try
            {
                // Local time, so the file's day and the line timestamps follow the machine's local
                // calendar.
                DateTimeOffset now = _clock.GetLocalNow();
                StreamWriter writer = WriterFor(DateOnly.FromDateTime(now.DateTime));
                writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}"));
                if (exception is not null)
                {
                    writer.WriteLine(exception);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort: the log is a diagnostic, never a reason to fail.
            }
        }
    }

    private StreamWriter WriterFor(DateOnly day)
    {
        // The common path: the same day reuses the open writer, without any file-system call.
        if (_writer is not null && day == _day)
        {
            return _writer;
        }

        _writer?.Dispose();
        _writer = null;
        // Run on every reopen, so a deleted log folder comes back at the next day change.
        Directory.CreateDirectory(_directory);
        string path = Path.Combine(_directory,
            FilePrefix + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + FileExtension);
        // Checked before opening, because Append mode creates the file.
        bool isNew = !File.Exists(path);
        // Shared, so a second instance that is about to exit can still log why.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        // Flushed on every line, so entries reach the file even if the process ends abruptly.
        _writer = new StreamWriter(stream) { AutoFlush = true };
        _day = day;
        if (isNew)
        {
            _writer.WriteLine($"Data directory: {_dataDirectory}");
        }

        // Example: with 7 retained days on day D, files dated D-7 or earlier are deleted, which
        // leaves D-6 through D, seven files. An exception here reaches Write's catch after the new
        // writer is already in place.
        DeleteOlderThan(day.AddDays(-_retainedDays));
        return _writer;
    }

    private void DeleteOlderThan(DateOnly oldestKept)
    {
        foreach (string file in Directory.EnumerateFiles(_directory, FilePrefix + "*" + FileExtension))
        {
            // Names whose part after the prefix is not a yyyyMMdd date fail the parse and are left
            // alone.
            string stamp = Path.GetFileNameWithoutExtension(file)[FilePrefix.Length..];
            if (DateOnly.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly fileDay)
                && fileDay <= oldestKept)
            {
                File.Delete(file);
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; state passed to them never appears in the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is written; this provider does no level filtering of its own.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(category, logLevel, formatter(state, exception), exception);
            }
        }
    }
}
