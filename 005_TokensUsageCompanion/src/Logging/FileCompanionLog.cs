using System.Globalization;

namespace TokensUsage.Companion.Logging;

/// <summary>
/// Appends one line per entry to <c>companion.log</c>. A write that fails is dropped: logging
/// never takes the companion down.
/// </summary>
public sealed class FileCompanionLog(string path) : ICompanionLog
{
    private readonly object _sync = new();

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{(exception is null ? "" : " | " + exception)}{Environment.NewLine}");
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
