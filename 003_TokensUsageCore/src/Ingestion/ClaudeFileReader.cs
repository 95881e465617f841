/*
 * Reads JSON lines from a stream starting at a byte offset and parses each one with
 * ClaudeUsageParser. Usage events are merged per (Source, EventKey) through
 * UsageEventDeduplicator. Ignored and malformed lines are counted, and the first malformed reason
 * is kept. The summary returns the merged events, the offset after the last line read, and these
 * counts.
 */
namespace TokensUsage.Core.Ingestion;

public static class ClaudeFileReader
{
    public static async Task<FileReadSummary> ReadAsync(
        Stream stream,
        long offset,
        TimeProvider timeProvider,
        CancellationToken cancellationToken = default)
    {
        var winners = new Dictionary<(string Source, string Key), UsageEvent>();
        // Each composite key is recorded the first time it appears, so the events come out in
        // first-seen order even when the deduplicator stores a later event under that key.
        var order = new List<(string Source, string Key)>();
        // Stays equal to the given offset when the reader yields no lines.
        var endOffset = offset;
        var read = 0;
        var ignored = 0;
        var malformed = 0;
        string? firstError = null;

        await foreach (var line in JsonlLineReader.ReadAsync(stream, offset, cancellationToken))
        {
            endOffset = line.NextOffset;
            read++;
            // A line with no text is counted as malformed with its own reason and is never passed
            // to the parser.
            var result = line.Text is null
                ? ParseResult.FromMalformed("invalid_line_encoding_or_size")
                : ClaudeUsageParser.ParseLine(line.Text, timeProvider);

            switch (result.Outcome)
            {
                case ParseOutcome.Usage:
                    var compositeKey = (result.Event.Source, result.Event.EventKey);
                    if (!winners.ContainsKey(compositeKey))
                    {
                        order.Add(compositeKey);
                    }

                    UsageEventDeduplicator.Add(winners, result.Event);
                    break;
                case ParseOutcome.Ignored:
                    ignored++;
                    break;
                default:
                    malformed++;
                    // Later malformed lines only raise the count.
                    firstError ??= result.Reason;
                    break;
            }
        }

        var events = order.Select(key => winners[key]).ToList();
        return new FileReadSummary(
            events,
            endOffset,
            read,
            ignored,
            malformed,
            firstError);
    }
}
