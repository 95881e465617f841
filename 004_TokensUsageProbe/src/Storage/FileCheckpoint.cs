/*
 * Immutable record of one data source file's path, length, last write time, offset, prefix hash,
 * line counts and last error code.
 */
namespace TokensUsage.Probe.Storage;

public sealed record FileCheckpoint(
    long DataSourceId,
    string Source,
    string Path,
    long Length,
    DateTimeOffset LastWriteUtc,
    long Offset,
    string PrefixHash,
    long LinesRead,
    long LinesIgnored,
    long LinesMalformed,
    string LastErrorCode);
