using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

// The outcome of scanning one history file. A truncation line is never counted as a
// malformed record — they are kept apart (ADR-006). LinesIgnored counts the well-formed
// lines set aside without counting: empty assistant usage, local /model lines, rows without
// an event id, and records without a usable key/timestamp.
internal sealed record FileScanResult(
    FileScanKind Kind,
    bool IsNewFile,
    UpsertResult Upsert,
    long LinesIgnored = 0)
{
    /// <summary>
    /// An outcome with zero counts, for scans that upsert nothing; it is never marked as a new
    /// file.
    /// </summary>
    public static FileScanResult Of(FileScanKind kind)
        => new(kind, IsNewFile: false, new UpsertResult(0, 0, 0, 0), LinesIgnored: 0);
}
