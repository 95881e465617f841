/*
 * Describes one file error: its path, optional line, code, malformed-line count, last-seen time
 * and ignored flag.
 */
using System;

namespace TokensUsage.Contracts;

public sealed record FileError(
    string Path,
    long? Line,
    string Code,
    int MalformedLines,
    DateTimeOffset LastSeenAt,
    bool Ignored = false
);
