/*
 * Names three conditions: a source error, a backup error and a history gap.
 */
namespace TokensUsage.Companion.Monitoring;

public enum AttentionReason
{
    SourceError,
    BackupError,
    HistoryGap
}
