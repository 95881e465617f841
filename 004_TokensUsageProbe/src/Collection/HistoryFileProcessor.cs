using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using TokensUsage.Contracts;
using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Reads one history file for one registered adapter and persists what it yields.
/// </summary>
/// <remarks>
/// <para>
/// A file whose length and modification time match its checkpoint is skipped. Otherwise the
/// retained prefix is hashed: when it still matches, a plain log resumes at the checkpoint
/// offset; when it does not, the file is read from the start. Archives (<c>.zst</c>) are always
/// read from the start.
/// </para>
/// <para>
/// Events are deduplicated within a batch and written in bounded batches, each together with the
/// checkpoint it reached.
/// </para>
/// </remarks>
internal sealed class HistoryFileProcessor
{
    private readonly long _dataSourceId;
    private readonly IUsageSourceAdapter _adapter;
    private readonly UsageRepository _repository;
    private readonly PricingCalculator _calculator;
    private readonly TimeProvider _clock;
    private readonly CollectionStatusStore _status;
    private readonly ArchiveLimits _archiveLimits;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly int _maxBatchEvents;
    private readonly Func<Stream, Stream>? _archiveInputDecorator;
    private readonly ConcurrentDictionary<string, FileContext> _contexts = new(StringComparer.Ordinal);

    /// <remarks>
    /// Bounds the context cache so one source cannot retain parsers for every file name it ever
    /// observed; the cache is cleared when full.
    /// </remarks>
    private const int MaxCachedContexts = 4096;

    internal const int DefaultMaxBatchEvents = 5000;

    /// <remarks>
    /// Number of leading bytes hashed to recognise a file that was replaced or truncated.
    /// </remarks>
    internal const int PrefixBytes = 4096;

    private long _batchesWritten;

    public HistoryFileProcessor(
        long dataSourceId,
        IUsageSourceAdapter adapter,
        UsageRepository repository,
        PricingCalculator calculator,
        TimeProvider clock,
        CollectionStatusStore status,
        Microsoft.Extensions.Logging.ILogger logger,
        int maxBatchEvents = DefaultMaxBatchEvents,
        ArchiveLimits? archiveLimits = null,
        Func<Stream, Stream>? archiveInputDecorator = null)
    {
        _dataSourceId = dataSourceId;
        _adapter = adapter;
        _repository = repository;
        _calculator = calculator;
        _clock = clock;
        _status = status;
        _maxBatchEvents = maxBatchEvents;
        _archiveInputDecorator = archiveInputDecorator;
        _archiveLimits = archiveLimits ?? ArchiveLimits.Default;
        _logger = logger;
    }

    /// <remarks>
    /// <paramref name="relativePath"/> is the key used for the checkpoint and the stored rows.
    /// <paramref name="fullPath"/> only says where the bytes are.
    /// </remarks>
    public async Task<FileScanResult> ProcessAsync(
        string fullPath,
        string relativePath,
        FileCheckpoint? checkpoint,
        bool forceFromStart,
        bool verify,
        Action onWorkStarted,
        CancellationToken cancellationToken)
    {
        ReadOutcome read;
        UpsertResult upsert;
        try
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                _contexts.TryRemove(relativePath, out _);
                return FileScanResult.Of(FileScanKind.Vanished);
            }

            var cachedError = _status.GetError(relativePath);
            // After a lock or I/O error, the length/time shortcut is bypassed. Otherwise a file
            // unchanged since a failed pass would be skipped and its error would never be cleared
            // or re-read.
            var lockedLastPass = cachedError?.Code is "file-locked" or "access-denied" or "io-error";

            // Cheapest signal first: the same length and modification time as the checkpoint
            // means there is nothing to read. Equality uses the same millisecond precision as the
            // checkpoint column.
            if (!forceFromStart && !verify && !lockedLastPass
                && checkpoint is not null
                && info.Length == checkpoint.Length
                && ToMs(info.LastWriteTimeUtc) == checkpoint.LastWriteUtc.ToUnixTimeMilliseconds())
            {
                return FileScanResult.Of(FileScanKind.Skipped);
            }

            // The callback fires only once real reading begins. Vanished and skipped files never
            // report work.
            onWorkStarted();
            (read, upsert) = await ReadAsync(fullPath, relativePath, checkpoint, forceFromStart, cancellationToken);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            _contexts.TryRemove(relativePath, out _);
            return FileScanResult.Of(FileScanKind.Vanished);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RecordIoError(relativePath, ex);
            return FileScanResult.Of(FileScanKind.Failed);
        }

        // A NoChange outcome returns before the parse errors are touched, so an existing parse
        // error sample survives a pass that read nothing.
        if (read.Unchanged)
        {
            return FileScanResult.Of(FileScanKind.Skipped);
        }

        UpdateParseErrors(relativePath, read);
        // The second value is true when no checkpoint existed before, meaning this is the first
        // time the file has been read.
        return new FileScanResult(FileScanKind.Read, checkpoint is null, upsert, read.LinesIgnored);
    }

    private async Task<(ReadOutcome Outcome, UpsertResult Totals)> ReadAsync(
        string fullPath, string relativePath, FileCheckpoint? checkpoint, bool forceFromStart, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(fullPath, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        });

        // Archives start at 0 and are never resumed. Plain logs resume from the checkpoint when
        // the retained prefix still matches.
        var isArchive = IsArchive(fullPath);
        var length = stream.Length;
        var lastWriteMs = ToMs(File.GetLastWriteTimeUtc(fullPath));
        var resumeFrom = 0L;
        long priorRead = 0, priorIgnored = 0, priorMalformed = 0;
        string? priorCode = null;

        // For a plain log, a file shorter than the checkpoint offset has been truncated. It skips
        // the prefix check and is read from 0 with fresh counters. For archives the length guard
        // is always true, because they never resume.
        if (checkpoint is not null && !forceFromStart && length >= (isArchive ? 0 : checkpoint.Offset))
        {
            if (await PrefixMatchesAsync(stream, checkpoint.PrefixHash, cancellationToken))
            {
                // This repeats the cheap check from ProcessAsync after the prefix has been
                // confirmed. It matters when a verify or locked-last-pass skipped that check, and
                // a matching file still reports NoChange.
                if (length == checkpoint.Length && lastWriteMs == checkpoint.LastWriteUtc.ToUnixTimeMilliseconds())
                {
                    return (ReadOutcome.NoChange, new UpsertResult(0, 0, 0, 0));
                }

                // A matching archive prefix still leaves resumeFrom at 0, so archives always
                // restart from 0 with fresh counters.
                if (!isArchive)
                {
                    resumeFrom = checkpoint.Offset;
                    priorRead = checkpoint.LinesRead;
                    priorIgnored = checkpoint.LinesIgnored;
                    priorMalformed = checkpoint.LinesMalformed;
                    priorCode = checkpoint.LastErrorCode;
                }
            }
        }

        // The cache entry is removed whether or not it is reused. A failed or archive pass
        // therefore leaves no stale parser behind, and only a successful plain read puts one back.
        _contexts.TryRemove(relativePath, out var cached);
        // A cached parser is reused only when this pass resumes at exactly the offset and prefix
        // it was built for. Otherwise the adapter reopens the file at resumeFrom, so that parser
        // state matches the position.
        var parse = !isArchive && resumeFrom > 0 && checkpoint is not null && cached is not null
            && cached.Offset == resumeFrom && cached.PrefixHash == checkpoint.PrefixHash
            ? cached.Parse
            : null; // run the resolver once for this pass; a later batch reuses it.

        var winners = new Dictionary<(string Source, string Key), UsageEvent>();
        var order = new List<(string Source, string Key)>();

        var commitOffset = resumeFrom;
        var read = 0;
        var ignored = 0;
        var malformed = 0;
        var eventsParsed = 0;
        var skippedUnsupported = 0;
        string? firstCode = null;
        long? firstLine = null;

        ReadOutcome BuildOutcome(long offset, string prefixHash, long snapshotLength)
        {
            var totalMalformed = priorMalformed + malformed;
            return new ReadOutcome(
                false,
                order.Select(k => winners[k]).ToList(),
                snapshotLength,
                lastWriteMs,
                offset,
                prefixHash,
                priorRead + read,
                priorIgnored + ignored,
                totalMalformed,
                totalMalformed <= 0 ? null : priorCode ?? firstCode,
                malformed,
                priorMalformed != 0 ? null : firstLine);
        }

        var result = new UpsertResult(0, 0, 0, 0);
        Stream source = stream;
        IoCaptureStream? archiveCompressedInput = null;
        ZstandardStream? zstd = null;
        string? archiveStop = null;
        if (isArchive)
        {
            // An empty or oversized archive still passes through OpenFileAsync and then counts as
            // one malformed line. Its checkpoint is saved, so it is not retried until the file
            // changes.
            if (length == 0)
            {
                archiveStop = "invalid_archive";
            }
            else if (length > _archiveLimits.MaxCompressedBytes)
            {
                archiveStop = "archive_too_large";
            }
            else
            {
                // PrefixMatchesAsync may have moved the stream, so it is rewound before
                // decompression starts.
                stream.Seek(0, SeekOrigin.Begin);
                archiveCompressedInput = new IoCaptureStream(stream);
                // Optional hook that wraps the compressed input before it is decompressed.
                var compressedInput = _archiveInputDecorator is null
                    ? archiveCompressedInput
                    : _archiveInputDecorator(archiveCompressedInput);
                zstd = new ZstandardStream(compressedInput, _archiveLimits.ToOptions(), leaveOpen: true);
                source = new LimitedReadStream(zstd, _archiveLimits.MaxDecompressedBytes);
            }
        }

        try
        {
            parse ??= await _adapter.OpenFileAsync(source, resumeFrom, _clock, cancellationToken);
            if (archiveStop is null)
            {
                await using var lines = JsonlLineReader.ReadAsync(
                        source,
                        resumeFrom,
                        cancellationToken,
                        _adapter.IsRelevantLine)
                    .GetAsyncEnumerator(cancellationToken);
                while (true)
                {
                    JsonlLine scanned;
                    try
                    {
                        if (!await lines.MoveNextAsync())
                        {
                            break;
                        }
                        scanned = lines.Current;
                    }
                    catch (Exception x) when (isArchive && ClassifyArchiveFailure(x, archiveCompressedInput) is { } archiveCode)
                    {
                        archiveStop = archiveCode;
                        break;
                    }

                    commitOffset = scanned.NextOffset;
                    read++;

                    var parsed = scanned.Filtered
                        ? ParseResult.FromIgnored("not_assistant_usage")
                        : scanned.Text is null
                            ? ParseResult.FromMalformed("invalid_line_encoding_or_size")
                            : parse(scanned.Text);
                    switch (parsed.Outcome)
                    {
                        case ParseOutcome.Usage:
                            var key = (parsed.Event!.Source, parsed.Event.EventKey);
                            // The order list records first-seen position only. The deduplicator
                            // may replace the stored event for the same key, but the output order
                            // stays the order of first appearance.
                            if (!winners.ContainsKey(key))
                            {
                                order.Add(key);
                            }
                            UsageEventDeduplicator.Add(winners, parsed.Event);
                            eventsParsed++;
                            break;
                        case ParseOutcome.Ignored:
                            ignored++;
                            if (parsed.Reason == "codex_usage_record_unsupported")
                            {
                                skippedUnsupported++;
                            }
                            break;
                        default:
                            // Line numbers count from the start of the file.
                            malformed++;
                            firstCode ??= CollectionErrorCodes.FromParseReason(parsed.Reason);
                            firstLine ??= priorRead + read;
                            break;
                    }

                    // Write a bounded batch once enough events are held, so a file of any size
                    // never keeps more than this many parsed events in memory. Plain logs only
                    // cut a batch once the hashed prefix has been read past.
                    if (winners.Count >= _maxBatchEvents && (isArchive || commitOffset >= PrefixBytes))
                    {
                        // The prefix is hashed on a second handle so the main stream's position,
                        // which the line reader is consuming, is not disturbed in the middle of
                        // the loop.
                        var prefixHash = await ComputePrefixHashFromFileAsync(
                            fullPath, isArchive ? length : commitOffset, cancellationToken);
                        result = Add(result, await WriteBatchAsync(
                            BuildOutcome(commitOffset, prefixHash, isArchive ? -1 : commitOffset),
                            relativePath, cancellationToken));
                        // The winners are cleared after each write, so duplicates are removed only
                        // within a batch. The same key seen again in a later batch is passed on to
                        // the repository upsert.
                        winners.Clear();
                        order.Clear();
                    }
                }
            }

            // An archive that could not be read counts as one malformed line.
            if (archiveStop is not null)
            {
                // The failed archive adds to the line counts, so LinesMalformed becomes at least 1
                // and an error code is published for the file.
                read++;
                malformed++;
                firstCode ??= CollectionErrorCodes.FromParseReason(archiveStop);
                firstLine ??= priorRead + read;
            }
        }
        finally
        {
            // Only the decompressor is disposed here, because it was opened with leaveOpen. The
            // file stream is still needed for the final prefix hash.
            if (zstd is not null)
            {
                await zstd.DisposeAsync();
            }
        }

        // Archives hash up to the whole compressed length, since commitOffset counts decompressed
        // bytes and does not correspond to file bytes.
        var finalHash = await ComputePrefixHashAsync(stream, isArchive ? length : commitOffset, cancellationToken);
        var outcome = BuildOutcome(commitOffset, finalHash, length);
        result = Add(result, await WriteBatchAsync(outcome, relativePath, cancellationToken));
        // A parser is cached only after a clean plain-log pass. An archive is always reread from
        // 0, so a cached parser would never be reusable.
        if (!isArchive && archiveStop is null)
        {
            RememberContext(relativePath, new FileContext(commitOffset, finalHash, parse));
        }

        // Warn once when a read from the start found nothing but usage records in a format that
        // is not supported yet.
        if (resumeFrom == 0 && skippedUnsupported > 0 && eventsParsed == 0)
        {
            WarnUnsupportedUsageRecords(relativePath);
        }

        return (outcome, result);
    }

    private Task<UpsertResult> WriteBatchAsync(
        ReadOutcome batch, string relativePath, CancellationToken cancellationToken)
    {
        return DatabaseGuard.RunAsync(async () =>
        {
            var result = await _repository.UpsertEventsAsync(
                _dataSourceId, batch.Events, e => CostMapper.ForEvent(_calculator, e), cancellationToken);
            await _repository.SaveCheckpointAsync(
                batch.NewCheckpoint(_dataSourceId, _adapter.EventSource, relativePath), cancellationToken);
            Interlocked.Increment(ref _batchesWritten);
            return result;
        });
    }

    /// <summary>Number of batches written so far.</summary>
    internal long BatchesWritten => Interlocked.Read(ref _batchesWritten);

    private static bool IsArchive(string path) =>
        path.EndsWith(".zst", StringComparison.OrdinalIgnoreCase);

    private void RememberContext(string relativePath, FileContext context)
    {
        // When the cache is full it is emptied entirely rather than trimmed. Entries are only an
        // optimisation, and the next pass on any file rebuilds its parser.
        if (_contexts.Count >= MaxCachedContexts)
        {
            _contexts.Clear();
        }
        _contexts[relativePath] = context;
    }

    private sealed record ReadOutcome(
        bool Unchanged,
        IReadOnlyList<UsageEvent> Events,
        long Length,
        long LastWriteMs,
        long Offset,
        string PrefixHash,
        long LinesRead,
        long LinesIgnored,
        long LinesMalformed,
        string? ErrorCode,
        int NewMalformed,
        long? FirstErrorLine)
    {
        /// <summary>Result for a file whose prefix, length and modification time all match its
        /// checkpoint.</summary>
        public static ReadOutcome NoChange { get; } = new(
            Unchanged: true, [], 0, 0, 0, "", 0, 0, 0, null, 0, null);

        public FileCheckpoint NewCheckpoint(long dataSourceId, string source, string relativePath) =>
            new(dataSourceId, source, relativePath, Length,
                DateTimeOffset.FromUnixTimeMilliseconds(LastWriteMs), Offset, PrefixHash,
                LinesRead, LinesIgnored, LinesMalformed, ErrorCode);
    }

    /// <remarks>
    /// Maps a failure raised while reading an archive to an archive error code, or returns null
    /// when the failure is not about the archive's content: cancellation, memory, or a read error
    /// that <see cref="IoCaptureStream"/> recorded on the underlying file.
    /// </remarks>
    private static string? ClassifyArchiveFailure(Exception ex, IoCaptureStream? capture)
    {
        // If the capture stream saw a read failure on the file itself, null is returned. The
        // exception then propagates as an I/O error instead of marking the archive invalid.
        if (capture?.Failure is not null)
        {
            // Disk failures keep their I/O codes on archives, same as on plain logs.
            return null;
        }

        return ex switch
        {
            OperationCanceledException or OutOfMemoryException => null, // environment, not content
            ArchiveTooLargeException => "archive_too_large",
            IOException io when io.Message.Contains("maxWindowLog2", StringComparison.Ordinal)
                => "archive_too_large",
            _ => "invalid_archive",
        };
    }

    private static UpsertResult Add(UpsertResult a, UpsertResult b) => new(
        a.Inserted + b.Inserted,
        a.Updated + b.Updated,
        a.Unchanged + b.Unchanged,
        a.DuplicatesInOtherSources + b.DuplicatesInOtherSources);

    /// <remarks>
    /// Hashes the prefix through a separate handle, leaving the position of the stream being read
    /// untouched.
    /// </remarks>
    private static async Task<string> ComputePrefixHashFromFileAsync(
        string fullPath, long consumedBytes, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(fullPath, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete,
            Options = FileOptions.Asynchronous,
        });
        return await ComputePrefixHashAsync(stream, consumedBytes, cancellationToken);
    }

    /// <summary>
    /// Files already warned about, so each is reported once.
    /// </summary>
    private readonly HashSet<string> _warnedUnsupported = [];

    private void WarnUnsupportedUsageRecords(string relativePath)
    {
        bool first;
        lock (_warnedUnsupported)
        {
            first = _warnedUnsupported.Add(relativePath);
        }

        if (first)
        {
            _logger.LogWarning(
                "Source {DataSourceId}: {Path} has usage records in a format not read yet: {Code}",
                _dataSourceId, relativePath, CollectionErrorCodes.FromParseReason("codex_usage_record_unsupported"));
        }
    }

    private void RecordIoError(string relativePath, Exception ex)
    {
        var code = ex switch
        {
            UnauthorizedAccessException => "access-denied",
            IOException io when (io.HResult & 0xFFFF) is 32 or 33 => "file-locked",
            _ => "io-error",
        };
        var previous = _status.GetError(relativePath);
        _status.SetError(new FileError(relativePath, null, code, 0, _clock.GetUtcNow(), false));
        // A warning is logged only when the error code changes, so a file that stays locked does
        // not log on every pass.
        if (previous?.Code != code)
        {
            _logger.LogWarning(
                "Source {DataSourceId}: could not read {Path}: {Code}; will retry",
                _dataSourceId, relativePath, code);
        }
    }

    /// <summary>
    /// Publishes what this read observed about the file's parseability. Cleared when the file has
    /// no malformed lines; otherwise the first malformed line is kept once it is known.
    /// </summary>
    private void UpdateParseErrors(string relativePath, ReadOutcome outcome)
    {
        if (outcome.LinesMalformed == 0)
        {
            _status.ClearError(relativePath);
            return;
        }

        var previous = _status.GetError(relativePath);
        // When no new malformed lines appeared and the code is the same, the published sample is
        // left alone, including its timestamp.
        if (previous is not null && previous.Code == outcome.ErrorCode && outcome.NewMalformed == 0)
        {
            // Nothing new on this pass; the sample already present is the authoritative one.
            return;
        }

        // When this pass has no first line, the earlier line is kept only if its code matches. A
        // code change with an unknown line publishes null.
        long? firstLine = outcome.FirstErrorLine
            ?? (previous?.Code == outcome.ErrorCode ? previous.Line : null);
        _status.SetError(new FileError(
            relativePath,
            firstLine,
            outcome.ErrorCode!,
            (int)Math.Min(outcome.LinesMalformed, int.MaxValue),
            _clock.GetUtcNow(),
            false));
        if (previous?.Code != outcome.ErrorCode)
        {
            _logger.LogWarning(
                "Source {DataSourceId}: {Path} has malformed lines ({Code}); {Count} so far",
                _dataSourceId, relativePath, outcome.ErrorCode, outcome.LinesMalformed);
        }
    }

    /// <remarks>
    /// The length is in the value, so truncation-and-regrowth to the same byte count reads as a
    /// different prefix rather than as unchanged.
    /// </remarks>
    internal static async Task<string> ComputePrefixHashAsync(Stream stream, long consumedBytes, CancellationToken cancellationToken)
    {
        var length = (int)Math.Min(PrefixBytes, consumedBytes);
        // The buffer is sized by the capped length, so the hash always covers at most 4096 bytes.
        // A 10000-byte commit hashes 4096 bytes as "4096:<hex>", and a 100-byte commit hashes 100
        // bytes as "100:<hex>".
        var buffer = new byte[length];
        // Seeking to 0 moves the caller's stream. After the last hash the main stream is left near
        // the prefix, which is why batch-time hashing goes through a separate handle.
        stream.Seek(0, SeekOrigin.Begin);
        await stream.ReadExactlyAsync(buffer, cancellationToken);
        return $"{length}:{Convert.ToHexString(SHA256.HashData(buffer.AsSpan()))}";
    }

    /// <remarks>
    /// Fewer bytes than the stored prefix length is a mismatch rather than an error — a file that
    /// shrank is truncation by another name, and a stored length above the 4096 cap is not a value
    /// this method can have produced.
    /// </remarks>
    internal static async Task<bool> PrefixMatchesAsync(Stream stream, string storedHash, CancellationToken cancellationToken)
    {
        var separator = storedHash.IndexOf(':', StringComparison.Ordinal);
        // A stored value with no colon, with a leading colon, or with a length that does not parse
        // counts as a mismatch. That covers the empty hash of NoChange, so the file is read from
        // the start instead of throwing.
        if (separator <= 0 || !int.TryParse(storedHash.AsSpan(0, separator), out var length)
            || length < 0 || length > PrefixBytes || length > stream.Length)
        {
            return false;
        }

        var buffer = new byte[length];
        stream.Seek(0, SeekOrigin.Begin);
        await stream.ReadExactlyAsync(buffer, cancellationToken);
        var now = $"{length}:{Convert.ToHexString(SHA256.HashData(buffer.AsSpan()))}";
        // The comparison ignores case, so a hex string stored in either case still matches the
        // upper-case output of Convert.ToHexString.
        return string.Equals(now, storedHash, StringComparison.OrdinalIgnoreCase);
    }

    private static long ToMs(DateTime utc) => new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <remarks>
    /// The commit position and parse function of the last read of a plain log, so a later pass
    /// that resumes at the same offset reuses the parser instead of opening the file anew.
    /// </remarks>
    private sealed record FileContext(long Offset, string PrefixHash, Func<string, ParseResult> Parse);
}
