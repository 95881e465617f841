/*
 * Turns a stream of export rows into CSV or a JSON array, written straight to the caller's stream
 * one row at a time and flushed every FlushEvery rows. Both formats share the same timestamp text,
 * status names and cost rule. A cost appears only when the status is not unpriced and nanos are
 * present; otherwise it is blank in CSV and null in JSON. Cancellation reaches the row source
 * through WithCancellation.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;

namespace TokensUsage.Probe.Features.Export;

/// <summary>Streaming do arquivo de consumo: um evento por vez, sem acumular o histórico em memória.</summary>
internal static class ExportWriters
{
    /// <summary>
    /// The column order must match the argument order in CsvLine, because the two are joined by
    /// position.
    /// </summary>
    internal const string CsvHeader = "timestamp_utc,data_source,session_id,model,project,git_branch,"
        + "input_tokens,output_tokens,cache_read_tokens,cache_write_5m_tokens,cache_write_1h_tokens,"
        + "cache_write_unspecified_tokens,cost_usd,cost_status,tool,provider";

    /// <summary>
    /// With 1234 rows, flushes happen after rows 500 and 1000, and the final flush sends the last
    /// 234.
    /// </summary>
    private const int FlushEvery = 500;

    /// <summary>
    /// leaveOpen keeps the caller's stream usable after the writer is disposed, since the stream
    /// belongs to the caller.
    /// </summary>
    public static async Task WriteCsvAsync(Stream output, IAsyncEnumerable<ExportRow> rows, CancellationToken ct)
    {
        // UTF-8 sem BOM; o fim de linha (CRLF) é o do CSV (RFC 4180).
        await using var writer = new StreamWriter(output, new UTF8Encoding(false), 16 * 1024, leaveOpen: true)
        {
            NewLine = "\r\n",
        };
        // The header is written even when no row matches, so an empty window gives a header-only
        // file.
        await writer.WriteLineAsync(CsvHeader);
        var count = 0;
        await foreach (var row in rows.WithCancellation(ct))
        {
            await writer.WriteLineAsync(CsvLine(row));
            if (++count % FlushEvery == 0) await writer.FlushAsync(ct);
        }
        await writer.FlushAsync(ct);
    }

    public static async Task WriteJsonAsync(Stream output, IAsyncEnumerable<ExportRow> rows, CancellationToken ct)
    {
        await using var json = new Utf8JsonWriter(output);
        // With no rows, the output is just [].
        json.WriteStartArray();
        var count = 0;
        await foreach (var row in rows.WithCancellation(ct))
        {
            json.WriteStartObject();
            json.WriteString("timestampUtc", Timestamp(row.TimestampUtc));
            json.WriteString("dataSource", row.DataSource);
            json.WriteString("sessionId", row.SessionId);
            json.WriteString("model", row.Model);
            json.WriteString("project", row.Project);
            json.WriteString("gitBranch", row.GitBranch);
            json.WriteNumber("inputTokens", row.InputTokens);
            json.WriteNumber("outputTokens", row.OutputTokens);
            json.WriteNumber("cacheReadTokens", row.CacheReadTokens);
            json.WriteNumber("cacheWrite5mTokens", row.CacheWrite5mTokens);
            json.WriteNumber("cacheWrite1hTokens", row.CacheWrite1hTokens);
            json.WriteNumber("cacheWriteUnspecifiedTokens", row.CacheWriteUnspecifiedTokens);
            // The status comes from both the stored nanos and the stored status. It decides
            // whether costUsd is a number or null, which keeps an unknown cost apart from a zero
            // cost.
            var status = RequestMapper.StatusOf(row.CostNanos, row.CostStatus);
            if (status != CostStatus.Unpriced && row.CostNanos is { } nanos)
                json.WriteNumber("costUsd", Money.FromNanos(nanos));
            else
                json.WriteNull("costUsd");
            json.WriteString("costStatus", StatusName(status));
            json.WriteString("tool", row.Tool);
            json.WriteString("provider", row.Provider);
            json.WriteEndObject();
            if (++count % FlushEvery == 0) await json.FlushAsync(ct);
        }
        json.WriteEndArray();
        await json.FlushAsync(ct);
    }

    /// <summary>
    /// Numbers use the invariant culture so no locale can add commas that would shift columns. The
    /// timestamp, numbers and status text skip Field because they never contain a comma, quote or
    /// line break.
    /// </summary>
    private static string CsvLine(ExportRow row)
    {
        var status = RequestMapper.StatusOf(row.CostNanos, row.CostStatus);
        // "0.#########" keeps up to nine decimals and drops trailing zeros, so 0.0015 prints as
        // 0.0015 and 2 prints as 2.
        var costUsd = status != CostStatus.Unpriced && row.CostNanos is { } nanos
            ? Money.FromNanos(nanos).ToString("0.#########", CultureInfo.InvariantCulture)
            : ""; // custo desconhecido ≠ custo zero (Spec.md)
        return string.Join(',',
            Timestamp(row.TimestampUtc),
            Field(row.DataSource),
            Field(row.SessionId),
            Field(row.Model),
            Field(row.Project),
            Field(row.GitBranch),
            row.InputTokens.ToString(CultureInfo.InvariantCulture),
            row.OutputTokens.ToString(CultureInfo.InvariantCulture),
            row.CacheReadTokens.ToString(CultureInfo.InvariantCulture),
            row.CacheWrite5mTokens.ToString(CultureInfo.InvariantCulture),
            row.CacheWrite1hTokens.ToString(CultureInfo.InvariantCulture),
            row.CacheWriteUnspecifiedTokens.ToString(CultureInfo.InvariantCulture),
            costUsd,
            StatusName(status),
            Field(row.Tool),
            Field(row.Provider));
    }

    // RFC 4180: aspas duplicadas; campo com vírgula/aspas/quebra entre aspas.
    // Prefixo "'" neutraliza a injeção de fórmula quando o CSV é aberto em planilha: os rótulos
    // (dataSource) e o payload vêm de fontes não confiáveis (o reportado pelo cliente) — sem escape,
    // um nome como "=HYPERLINK(...)" viraria fórmula na máquina do usuário.
    internal static string Field(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // The apostrophe is added before quoting, so =1,2 becomes '=1,2 and is then wrapped in
        // quotes because of its comma.
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            value = "'" + value;
        // An embedded quote forces quoting and is doubled, so say "hi" becomes "say ""hi""". Text
        // without these characters is returned as is.
        return value.AsSpan().IndexOfAny(",\"\r\n") >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }

    // Sempre UTC, com sufixo Z (Spec.md), exibida com milissegundos.
    private static string Timestamp(long unixMs)
        => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any status other than Priced or Estimated, including values not listed here, is written as
    /// unpriced.
    /// </summary>
    private static string StatusName(CostStatus status) => status switch
    {
        CostStatus.Priced => "priced",
        CostStatus.Estimated => "estimated",
        _ => "unpriced",
    };
}
