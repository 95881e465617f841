using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using TokensUsage.Companion.Logging;
using TokensUsage.Contracts;

namespace TokensUsage.Companion.Monitoring;

/// <summary>
/// Typed access to the local probe API the tray panel renders from — the surface under
/// <c>/api</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Never faking a number.</b> Every read degrades to <see langword="null"/> on an
/// expected failure — a connection refused, a timeout, a non-success status, malformed
/// JSON. The panel treats <see langword="null"/> as "not available", so a transient request
/// failure reads as a blank field, never a stale or invented number. A cancelled request
/// (an orderly tray exit) propagates rather than degrading.
/// </para>
/// <para>
/// <b>One write route.</b> Apart from <see cref="RequestScanAsync"/>, every method here is
/// a GET.
/// </para>
/// <para>
/// <b>Never logs the payload.</b> A failure is logged with a fixed message and the
/// exception, never the response body.
/// </para>
/// </remarks>
public sealed class ProbeApiClient
{
    /// <summary>
    /// The bound on a single request. A request that outlives this resolves like any other
    /// degraded read.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;

    private readonly ICompanionLog _log;

    /// <summary>
    /// Creates a client over the shared probe <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="http">
    /// The long-lived client onto the probe. It is injected — and not owned — so the caller
    /// decides its lifetime.
    /// </param>
    /// <param name="log">
    /// The companion log a failure is recorded into. Defaults to
    /// <see cref="NullCompanionLog.Instance"/>, so a client built in isolation never fails on
    /// log I/O.
    /// </param>
    public ProbeApiClient(HttpClient http, ICompanionLog? log = null)
    {
        _http = http;
        _log = log ?? NullCompanionLog.Instance;
    }

    /// <summary>
    /// Reads the cross-source rollup the hero numbers come from, or
    /// <see langword="null"/> when it is unavailable.
    /// </summary>
    public Task<SummaryResponse?> GetSummaryAsync(CancellationToken cancellationToken) =>
        TryGetAsync(
            "api/summary",
            ContractsJsonContext.Default.SummaryResponse,
            cancellationToken);

    /// <summary>
    /// Reads every tray field — the all-sources summary, the daily series, the monthly
    /// budget and the per-source month-to-date totals — assembling the
    /// <see cref="PanelData"/> the renderer takes as its single input.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The summary, series and source-list reads run together; the per-source summaries
    /// are then read one after another, one call per enabled source. A failed per-source
    /// read leaves that source out of the totals; it never takes the rest of the snapshot
    /// down. A failed summary read makes the whole result <see langword="null"/>.
    /// </para>
    /// <para>
    /// With no sources configured the composite carries an empty list rather than
    /// <see langword="null"/>.
    /// </para>
    /// </remarks>
    public async Task<PanelData?> GetPanelDataAsync(CancellationToken cancellationToken)
    {
        // The three independent reads start before any await, so they run concurrently and a round
        // takes about one timeout rather than three.
        var summaryTask = GetSummaryAsync(cancellationToken);
        var seriesTask = TryGetAsync(
            "api/timeseries?period=Last7Days",
            ContractsJsonContext.Default.TimeSeriesResponse,
            cancellationToken);
        var sourcesTask = TryGetAsync(
            "api/sources",
            ContractsJsonContext.Default.DataSourceListResponse,
            cancellationToken);

        // Awaiting all three before reading any result means none is left running unobserved when
        // the summary comes back null and the method returns early.
        await Task.WhenAll(summaryTask, seriesTask, sourcesTask);

        var summary = await summaryTask;
        if (summary is null)
        {
            return null;
        }

        var perSource = new List<SourceTotal>();
        var sources = await sourcesTask;
        // A failed source-list read gives the empty array, so the panel still renders with no
        // per-source totals instead of failing.
        foreach (var source in sources?.Items.Where(static s => s.Enabled)
            ?? Array.Empty<DataSourceItem>())
        {
            // The month-to-date spend per source, read through the same /api/summary path
            // as the rollup — one call per enabled source.
            SummaryResponse? sourceSummary =
                await TryGetAsync(
                    $"api/summary?dataSource={source.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    ContractsJsonContext.Default.SummaryResponse,
                    cancellationToken);
            if (sourceSummary is not null)
            {
                perSource.Add(new SourceTotal(source.Label, sourceSummary.MonthToDate));
            }
        }

        // The series task already finished in the WhenAll above, so this await only unwraps its
        // result.
        var series = await seriesTask;
        return new PanelData(
            summary,
            series?.Points ?? Array.Empty<DailyPoint>(),
            summary.MonthlyGlobalBudget,
            perSource);
    }

    /// <summary>
    /// Asks the probe to run a collection cycle now.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="true"/> only when the probe answers <c>Accepted</c> (202).
    /// Any other status, or an expected failure such as no network path or a timeout,
    /// resolves to <see langword="false"/>; the failure is logged.
    /// </remarks>
    public async Task<bool> RequestScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The timeout is linked with the caller's token rather than set on the shared client,
            // so other consumers of that client keep their own limits.
            using var limit = new CancellationTokenSource(Timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                limit.Token);
            using var response = await _http.PostAsync(
                "api/collection/scan",
                content: null,
                linked.Token);
            // Only 202 counts; a 200 or 204 from the probe still resolves to false.
            return response.StatusCode is System.Net.HttpStatusCode.Accepted;
        }
        catch (System.Exception ex) when (IsExpected(ex, cancellationToken))
        {
            _log.Warn("Scan request failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Performs a bounded GET and reads the JSON body against the supplied resolved type
    /// information, returning <see langword="null"/> for anything that is not a clean 2xx
    /// response.
    /// </summary>
    /// <remarks>
    /// Takes the resolved type information from the contracts module rather than relying on
    /// the serializer's default options.
    /// </remarks>
    private async Task<T?> TryGetAsync<T>(
        string route,
        JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            using var limit = new CancellationTokenSource(Timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                limit.Token);
            using var response = await _http.GetAsync(route, linked.Token);
            // A non-success status returns null without logging; only exceptions reach the
            // warning.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // ReadFromJsonAsync can still return null for a literal JSON null body, which the
            // caller sees the same way as a failed read.
            return await response.Content.ReadFromJsonAsync(typeInfo, linked.Token);
        }
        catch (System.Exception ex) when (IsExpected(ex, cancellationToken))
        {
            _log.Warn("Request to the probe failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Whether a failure is a clean, expected read miss rather than a programming error.
    /// </summary>
    /// <remarks>
    /// Once the caller's token is cancelled nothing is expected, so the cancellation
    /// propagates instead of being swallowed. Otherwise the listed types are the shapes a
    /// probe-side disappearance, a timeout or a contract drift produces.
    /// </remarks>
    private static bool IsExpected(System.Exception ex, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested
        && (ex is HttpRequestException
            or System.Text.Json.JsonException
            or OperationCanceledException
            or NotSupportedException
            or InvalidOperationException);
}
