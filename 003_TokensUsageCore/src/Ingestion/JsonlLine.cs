/*
 * One line read from a JSONL stream, with the offset after it.
 */
namespace TokensUsage.Core.Ingestion;

public sealed record JsonlLine(long NextOffset, string? Text, bool Filtered = false);
