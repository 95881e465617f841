/*
 * Splits a byte stream into newline-terminated records, reading 64 KiB chunks and carrying any
 * unterminated tail into a reusable MemoryStream until the next newline arrives. Each yielded
 * record carries the stream offset just past its newline, so a caller can resume by passing that
 * offset back in. Records over the size limit, records the optional filter rejects, and records
 * that are not valid UTF-8 are still yielded with their offset, but without text.
 */
using System.Text;

namespace TokensUsage.Core.Ingestion;

/// <summary>Reads complete JSONL lines from a stream that is assumed stable during the operation.</summary>
public static class JsonlLineReader
{
    /// <summary>Maximum bytes accepted in one record before the record is marked oversized.</summary>
    public const int MaximumLineBytes = 16 * 1024 * 1024;
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Writes no BOM and throws on invalid bytes, which DecodeLine turns into null text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Reads records and advances offsets exactly over bytes consumed, including separators.</summary>
    public static async IAsyncEnumerable<JsonlLine> ReadAsync(
        Stream stream,
        long offset,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
        JsonlLineFilter? filter = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (stream.CanSeek) { stream.Seek(offset, SeekOrigin.Begin); }
        else if (offset != 0) { throw new ArgumentException("A stream without Seek can only be read from the start.", nameof(offset)); }

        byte[] buffer = new byte[BufferSize];
        using MemoryStream line = new();
        bool oversized = false;
        long position = offset;
        while (true)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0) { break; }
            int start = 0;
            for (int i = 0; i < read; i++)
                if (buffer[i] == (byte)'\n')
                {
                    // Once a record passes the limit, its later segments are dropped, but the flag
                    // stays set until its newline, so the offset still moves over every discarded
                    // byte.
                    oversized = AppendSegment(line, buffer, start, i - start, oversized);
                    if (!oversized && filter is not null && !Accepts(filter, line))
                    {
                        // A rejected record is never decoded; the filter sees the raw bytes
                        // without the newline.
                        yield return new JsonlLine(position + i + 1, null, true);
                    }
                    else
                    {
                        string? text = oversized ? null : DecodeLine(line);
                        // Example: with offset 100 and a 10-byte read whose newline is at index 4,
                        // the reported offset is 105, the first byte of the next record.
                        yield return new JsonlLine(position + i + 1, text, false);
                    }
                    line.SetLength(0);
                    oversized = false;
                    start = i + 1;
                }
            // Bytes after the last newline in this chunk begin the next record and are carried
            // over to the following read.
            oversized = AppendSegment(line, buffer, start, read - start, oversized);
            position += read;
        }
        // A final partial line is silently ignored: the live process may still be writing it.
    }

    private static bool Accepts(JsonlLineFilter filter, MemoryStream line) =>
        filter(new ReadOnlySpan<byte>(line.GetBuffer(), 0, (int)line.Length));

    private static bool AppendSegment(MemoryStream line, byte[] buffer, int offset, int count, bool oversized)
    {
        if (oversized || line.Length + count > MaximumLineBytes) { return true; }
        line.Write(buffer, offset, count);
        return false;
    }

    private static string? DecodeLine(MemoryStream line)
    {
        // Only the filled part of the internal buffer is decoded, and TrimEnd strips the carriage
        // return of CRLF endings.
        try { return StrictUtf8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r'); }
        catch (DecoderFallbackException) { return null; }
    }
}
