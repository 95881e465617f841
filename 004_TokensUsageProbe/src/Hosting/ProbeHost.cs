using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Hosting;

/// <summary>
/// Defines how the probe is hosted - locally today, and in the cloud later (see
/// docs/02-architecture.md, "Beyond local").
///
/// <para>
/// - <b>Host configuration, not business logic.</b> Anything that depends on where the service
/// runs goes here: content root, file logging, the single-instance lock and start-up failures.
/// </para>
/// </summary>
public static class ProbeHost
{
    /// <summary>Setting key that enables or disables the log file ("true"/"false"). Absent = enabled outside development.</summary>
    public const string FileLoggingKey = "TokensUsage:FileLogging";

    public const string LockFileName = "probe.lock";

    /// <summary>Win32 SHARING_VIOLATION / LOCK_VIOLATION - another process holds the file.</summary>
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;

    /// <summary>
    /// Content root for the single-file publish: when the entry assembly has no location on disk,
    /// the content root is the executable directory (<see cref="AppContext.BaseDirectory"/>).
    /// </summary>
    public static WebApplicationOptions CreateOptions(string[] args) =>
        IsSingleFile()
            ? new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }
            : new WebApplicationOptions { Args = args };

    /// <summary>
    /// A single-file publish reports an empty Location for the entry assembly; an empty string and
    /// null are both treated as single-file.
    /// </summary>
    private static bool IsSingleFile() =>
        string.IsNullOrEmpty(Assembly.GetEntryAssembly()?.Location);

    /// <summary>Adds the file log under the resolved data directory, keeping 7 days of logs.</summary>
    public static WebApplicationBuilder AddProbeFileLogging(this WebApplicationBuilder builder)
    {
        // An explicit true or false setting wins; when the key is absent, logging to a file is on
        // everywhere except Development.
        bool enabled = builder.Configuration.GetValue<bool?>(FileLoggingKey)
            ?? !builder.Environment.IsDevelopment();
        if (enabled)
        {
            string logDir = Path.Combine(DataDirectory.Resolve(builder.Configuration), "logs");
            string dataDirectory = DataDirectory.Resolve(builder.Configuration);
            // Log files go under "logs" inside the same data directory that Run resolves, so the
            // start error record can point users to them.
            builder.Logging.AddProvider(new FileLoggerProvider(logDir, null, 7, dataDirectory));
        }
        return builder;
    }

    /// <summary>
    /// Getting started: turns a bind/lock failure into feedback (log file + start error record), not a raw exception.
    /// No fixed port, no treatment of our own commands - host/binding only.
    /// </summary>
    public static int Run(WebApplication app)
    {
        string dataDirectory = DataDirectory.Resolve(app.Configuration);
        ILogger logger = app.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger("TokensUsage.Probe.Hosting");
        TimeProvider time = app.Services.GetRequiredService<TimeProvider>();

        // A successful start clears the record of the previous failure.
        app.Lifetime.ApplicationStarted.Register(() => ProbeStartError.TryDelete(dataDirectory));

        // app.Urls may be empty before the server starts, so the configured "urls" value serves as
        // a fallback for the message.
        string address = string.Join(", ", app.Urls);
        if (string.IsNullOrEmpty(address))
        {
            address = app.Configuration["urls"] ?? "(unknown)";
        }

        FileStream? instanceLock;
        try
        {
            instanceLock = TryAcquireInstanceLock(dataDirectory);
        }
        catch (Exception ex)
        {
            return ReportStartFailure(logger, time, dataDirectory, address, ex);
        }

        if (instanceLock is null)
        {
            SafeLog(logger, LogLevel.Information, null,
                "Another instance of Tokômetro is already using this data directory; this one exits.");
            // Exit code 12 means another instance owns the lock, distinct from 10 (port in use)
            // and 11 (any other start failure), so a host can tell the three apart.
            return ProbeExitCodes.AlreadyRunning;
        }
        // The using block also releases the lock when app.Run throws, so a failed start never
        // leaves the data directory locked.
        using (instanceLock)
        {
            // Release the lock as soon as ApplicationStopped fires.
            app.Lifetime.ApplicationStopped.Register(instanceLock.Dispose);
            try
            {
                app.Run();
                return ProbeExitCodes.Ok;
            }
            catch (Exception ex)
            {
                // Only a bind failure becomes "port-in-use" with exit code 10; every other
                // exception from app.Run falls through to the generic report with exit code 11.
                if (IsAddressInUse(ex))
                {
                    string message = $"Port in use: could not listen on {address}. "
                        + "Another program or another user's instance of Tokômetro is using the port. "
                        + "Close it and start again.";
                    SafeLog(logger, LogLevel.Critical, null, message);
                    // The code literal matches ProbeStartError.PortInUseCode; a host matches on
                    // this token, so its meaning must not change.
                    new ProbeStartError("port-in-use", address, message, time.GetUtcNow())
                        .TryWrite(dataDirectory);
                    return ProbeExitCodes.PortInUse;
                }
                return ReportStartFailure(logger, time, dataDirectory, address, ex);
            }
        }
    }

    private static int ReportStartFailure(
        ILogger logger, TimeProvider time, string dataDirectory, string address, Exception ex)
    {
        string message = $"The probe failed to start ({ex.GetType().Name}). "
            + "See the log files in the data directory.";
        SafeLog(logger, LogLevel.Critical, ex, message);
        // The code literal matches ProbeStartError.StartFailedCode.
        new ProbeStartError("start-failed", address, message, time.GetUtcNow())
            .TryWrite(dataDirectory);
        return ProbeExitCodes.StartFailed;
    }

    /// <summary>
    /// One instance per data directory, enforced by an exclusively opened lock file.
    /// </summary>
    /// <returns>The held lock, or null when another instance already owns it.</returns>
    internal static FileStream? TryAcquireInstanceLock(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        string path = Path.Combine(dataDirectory, LockFileName);
        try
        {
            // FileShare.None is what enforces one instance: a second open of the same file fails
            // while this stream stays alive, so the stream must be held for the whole run.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when (File.Exists(path) && IsLockContention(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Riding on the lock is reliable on Unix/Docker (POSIX locks); on Windows only the sharing
    /// violation counts as contention - any other error must not be mistaken for "already running".
    /// </summary>
    internal static bool IsLockContention(IOException ex)
    {
        if (OperatingSystem.IsWindows())
        {
            // HRESULT facility 7 (FILE) + Win32 code in the low 16 bits.
            int win32 = ex.HResult & 0xFFFF;
            return win32 is ErrorSharingViolation or ErrorLockViolation;
        }
        // Outside Windows, any IOException on an existing lock file is treated as contention.
        return true;
    }

    /// <summary>Logging must never shadow the startup failure it reports.</summary>
    private static void SafeLog(ILogger logger, LogLevel level, Exception? exception, string message)
    {
        try
        {
            logger.Log(level, exception, "{Message}", message);
        }
        catch (Exception)
        {
            // The log file/console may be unavailable; the exit code stays meaningful.
        }
    }

    /// <summary>
    /// "Port in use" walked from the failure: the <see cref="SocketException"/> in its inner
    /// exception, the <c>AggregateException</c> that Kestrel throws, or another exception type with
    /// the same meaning (the name is matched because Kestrel's type is internal).
    /// </summary>
    internal static bool IsAddressInUse(Exception? ex)
    {
        // Walks the InnerException chain; each AggregateException branch recurses into all of its
        // inner exceptions, so a SocketException nested at any depth is found.
        for (; ex is not null; ex = ex.InnerException)
        {
            if (ex is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse })
            {
                return true;
            }
            // The message check also catches wrappers whose type is not a SocketException; it is
            // case-insensitive because the platform text varies in case.
            if (ex.GetType().Name == "AddressInUseException"
                || ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (ex is AggregateException aggregate
                && aggregate.InnerExceptions.Any(IsAddressInUse))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Record of the probe's last <i>start failure</i> (port in use, any other error) in the data
/// directory, outside the webview (docs/02-architecture.md, "Beyond local"). Native hosts
/// (Windows tray) read it to show feedback instead of a process that vanishes. Best-effort: a
/// failure to write has no business over the one being recorded - no file is written at all when
/// the data directory itself cannot be created.
/// </summary>
/// <param name="Code">
/// Failure code: <see cref="PortInUseCode"/> or <see cref="StartFailedCode"/>. Hosts match against
/// known constants; an unknown code falls back to the generic wording - never rewrite the meaning of a token.
/// </param>
/// <param name="Address">The address Kestrel tried to bind (public base-URL), or <c>(unknown)</c>.</param>
/// <param name="Message">Human message, in English (same invariant as the other feedback messages).</param>
/// <param name="OccurredAt">UTC instant of the failure (the probe's clock).</param>
public sealed record ProbeStartError(
    string Code,
    string Address,
    string Message,
    DateTimeOffset OccurredAt)
{
    public const string FileName = "last-start-error.json";
    public const string PortInUseCode = "port-in-use";
    public const string StartFailedCode = "start-failed";

    public static string PathFor(string dataDirectory) =>
        Path.Combine(dataDirectory, FileName);

    public void TryWrite(string dataDirectory)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            string path = PathFor(dataDirectory);
            // The record is written to a temporary file and then moved over the target, so a
            // reader never sees a half-written record.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception)
        {
            // Best-effort: the failure is already reported by exit code + log file.
        }
    }

    public static void TryDelete(string dataDirectory)
    {
        try
        {
            // File.Delete does not throw when the file is absent, so deleting after a clean start
            // with no earlier failure is a no-op.
            File.Delete(PathFor(dataDirectory));
        }
        catch (Exception)
        {
            // ignore: best-effort
        }
    }

    /// <summary>
    /// Web defaults write camelCase property names; a host reading the file must expect names such
    /// as "code" and "occurredAt".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
