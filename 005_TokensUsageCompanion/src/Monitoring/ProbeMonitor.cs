using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using TokensUsage.Companion.Launching;
using TokensUsage.Companion.Logging;
using TokensUsage.Contracts;

namespace TokensUsage.Companion.Monitoring;

/// <summary>
/// The companion's probe-monitoring loop: polls the probe's two localhost GET surfaces
/// every <see cref="PollInterval"/> and folds each round into a
/// <see cref="ProbeSnapshot"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Two reads.</b> <c>GET /api/health</c> is the liveness ping, while
/// <c>GET /api/collection/status</c> is the richer probe-state read the tray icon is
/// computed from. The status is read only after liveness reports OK.
/// </para>
/// <para>
/// <b>Down is a hysteresis, not a single failed request.</b> <see cref="ProbeState.Down"/>
/// is reported only after <see cref="FailuresToDown"/> consecutive failed rounds, so one
/// slow or dropped request does not flap the icon. A confirmed-down probe is also what
/// triggers the auto-start.
/// </para>
/// <para>
/// <b>Auto-start backs off and gives up.</b> Retries are bounded by both an attempt count
/// (<see cref="MaxLaunchAttempts"/>) and a growing wait between attempts, and after the
/// final attempt the monitor stops launching until the probe is seen back up, so a probe
/// that keeps failing to come up is not hammered by an endless relaunch loop.
/// </para>
/// </remarks>
public sealed class ProbeMonitor
{
    /// <summary>How often the probe is polled.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The per-request ceiling, enforced here rather than through
    /// <see cref="HttpClient.Timeout"/> so the shared client is not bound to this
    /// consumer's short timeout.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Consecutive failed rounds before the probe is reported down — debounces a transient
    /// slow or dropped request so the tray icon does not flap.
    /// </summary>
    public const int FailuresToDown = 2;

    /// <summary>
    /// Launch attempts per probe-down episode before the monitor stops auto-starting — a
    /// probe that keeps failing to come up is not relaunched in an endless loop.
    /// </summary>
    public const int MaxLaunchAttempts = 3;

    /// <summary>
    /// The wait before each retry, growing so a flapping or dead probe is not hammered.
    /// Indexed by the attempt just made (clamped to the last entry).
    /// </summary>
    private static readonly TimeSpan[] LaunchDelays =
    [
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
    ];

    private readonly HttpClient _http;
    private readonly IProbeLauncher _launcher;
    private readonly Func<bool> _autoStart;
    private readonly TimeProvider _time;
    private readonly ICompanionLog _log;

    /// <summary>
    /// Holds a single permit so that a poll round and a manual start never run at the same time
    /// against the counters below.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _failures;
    private bool _resolved;
    /// <summary>
    /// Starts as Down with _resolved false; the snapshot is marked pending until a round succeeds or
    /// a second round in a row fails.
    /// </summary>
    private ProbeState _state = ProbeState.Down;
    private CollectionStatusResponse? _status;
    private IReadOnlyList<AttentionReason> _reasons = Array.Empty<AttentionReason>();
    private int _attempts;
    private bool _gaveUp;
    private DateTimeOffset _nextAttemptAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Creates a monitor over the shared probe client.
    /// </summary>
    /// <param name="http">
    /// The long-lived client bound to the probe base address. It is injected — and not owned
    /// — so the caller decides its lifetime.
    /// </param>
    /// <param name="launcher">The launch strategy, resolved once at composition.</param>
    /// <param name="autoStart">Reads the live auto-start preference.</param>
    /// <param name="time">
    /// The clock. Defaults to <see cref="TimeProvider.System"/>; tests pass a fake so the
    /// poll schedule and the launch back-off are deterministic.
    /// </param>
    /// <param name="log">
    /// The companion log probe-state transitions and launch attempts are recorded into.
    /// Defaults to <see cref="NullCompanionLog.Instance"/>, so a monitor built in isolation
    /// never fails on log I/O.
    /// </param>
    public ProbeMonitor(
        HttpClient http,
        IProbeLauncher launcher,
        Func<bool> autoStart,
        TimeProvider? time = null,
        ICompanionLog? log = null)
    {
        _http = http;
        _launcher = launcher;
        _autoStart = autoStart;
        _time = time ?? TimeProvider.System;
        _log = log ?? NullCompanionLog.Instance;
        Current = ProbeSnapshot.Initial;
    }

    /// <summary>The most recently published snapshot.</summary>
    public ProbeSnapshot Current { get; private set; }

    /// <summary>
    /// Raised — on the polling thread, after each round is folded — with the snapshot it
    /// produced. Subscribers must marshal onto their own thread.
    /// </summary>
    public event Action<ProbeSnapshot>? Polled;

    /// <summary>
    /// Runs the monitoring loop until the token is cancelled: one immediate
    /// <see cref="PollAsync"/>, then another on every <see cref="PollInterval"/> tick.
    /// </summary>
    /// <remarks>
    /// A fault in one round is caught and logged rather than thrown, so one bad round can
    /// never permanently end monitoring; an orderly exit is the cancellation token, which
    /// collapses the tick wait and ends the loop without an exception.
    /// </remarks>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The timer uses the injected clock, so a fake TimeProvider drives the ticks in tests.
        using var timer = new PeriodicTimer(PollInterval, _time);
        try
        {
            do
            {
                try
                {
                    // The first poll runs before the first wait, so the panel gets data right away
                    // rather than after 30 seconds.
                    await PollAsync(cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _log.Warn(
                        $"Poll round failed ({ex.GetType().Name}); keeping the monitor alive");
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // An orderly exit ends the loop quietly.
        }
    }

    /// <summary>
    /// Runs one poll round now: reads both endpoints, folds the result into the snapshot,
    /// and — if the probe is down — makes one launch attempt when the preference allows it.
    /// Serialized, so a manual poll overlapping a tick cannot interleave the failure count
    /// and the attempt count.
    /// </summary>
    public async Task PollAsync(CancellationToken cancellationToken)
    {
        // This wait is outside the try, so a cancellation here never reaches Release in the
        // finally and the semaphore count stays correct.
        await _gate.WaitAsync(cancellationToken);
        ProbeSnapshot snapshot;
        try
        {
            var status = await TryReadAsync(cancellationToken);
            if (status is not null)
            {
                OnSuccess(status);
            }
            else
            {
                OnFailure();
            }

            // Auto-starts only a probe whose down state has been confirmed — never an
            // unresolved first round.
            if (_resolved && _state == ProbeState.Down)
            {
                await MaybeLaunchAsync(cancellationToken);
            }

            snapshot = Publish();
        }
        finally
        {
            _gate.Release();
        }

        // Subscribers are raised after the gate is released, so a handler that polls again cannot
        // deadlock on the semaphore.
        RaisePolled(snapshot);
    }

    /// <summary>
    /// The manual retry for a down probe: one start attempt right now, the monitor's
    /// back-off armed afterwards, and a snapshot published so the open view re-renders. The
    /// attempt counts against the <see cref="MaxLaunchAttempts"/> budget exactly like the
    /// automatic attempts.
    /// </summary>
    /// <remarks>
    /// A confirmed-down probe only: an unresolved first round is not something to start on
    /// the user's behalf, mirroring the automatic path's rule.
    /// </remarks>
    public async Task<LaunchResult> StartProbeNowAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        LaunchResult result;
        ProbeSnapshot snapshot;
        try
        {
            // Returning Failed here leaves state unchanged and publishes nothing; the finally
            // block still releases the gate.
            if (!_resolved || _state != ProbeState.Down)
            {
                return LaunchResult.Failed;
            }

            // The manual retry owns a fresh budget window, so a previous episode's
            // exhausted cap never denies the user's explicit request.
            _attempts = 0;
            _gaveUp = false;
            _nextAttemptAt = DateTimeOffset.MinValue;
            result = await LaunchAsync(cancellationToken);
            // The manual attempt sets _attempts to 1 and arms the 30-second delay, so the
            // automatic path waits that long before its next try.
            snapshot = Publish();
        }
        finally
        {
            _gate.Release();
        }

        RaisePolled(snapshot);
        return result;
    }

    /// <summary>
    /// Invokes each subscriber once per published snapshot, in subscription order.
    /// </summary>
    /// <remarks>
    /// Invocation is attempted per subscriber: one subscriber throwing does not drop the
    /// rest, and a throw here never aborts <see cref="RunAsync"/>.
    /// </remarks>
    private void RaisePolled(ProbeSnapshot snapshot)
    {
        var polled = Polled;
        if (polled is null)
        {
            return;
        }

        // Each delegate is invoked on its own, because a multicast invoke would stop at the first
        // subscriber that throws.
        foreach (var subscriber in polled.GetInvocationList().Cast<Action<ProbeSnapshot>>())
        {
            try
            {
                subscriber(snapshot);
            }
            catch (Exception ex)
            {
                _log.Warn($"A Polled subscriber failed ({ex.GetType().Name})");
            }
        }
    }

    private void OnSuccess(CollectionStatusResponse status)
    {
        // Logs only a real recovery from a confirmed outage, not the first successful round after
        // startup.
        if (_state == ProbeState.Down && _resolved)
        {
            _log.Info("Probe is back");
        }

        _failures = 0;
        _resolved = true;
        _status = status;
        _reasons = EvaluateReasons(status);
        // Any attention reason outranks Ok, even though the probe answered.
        _state = _reasons.Count > 0 ? ProbeState.Attention : ProbeState.Ok;

        // Any healthy round ends the launch episode: the budget and back-off reset so a later
        // outage gets a fresh window of attempts.
        _attempts = 0;
        _gaveUp = false;
        _nextAttemptAt = DateTimeOffset.MinValue;
    }

    private void OnFailure()
    {
        _failures++;
        // With FailuresToDown at 2, the first failure returns here and the second one marks the
        // probe Down.
        if (_failures < FailuresToDown)
        {
            // Below the debounce threshold the state is deliberately left as it was: a slow
            // or dropped round never shakes the icon, and on the first round the state is
            // already the initial Down.
            return;
        }

        // The warning fires once for each transition into Down, not on every failed round after
        // it.
        if (!_resolved || _state != ProbeState.Down)
        {
            _log.Warn("Probe is not responding");
        }

        _resolved = true;
        _state = ProbeState.Down;
        _status = null;
        _reasons = Array.Empty<AttentionReason>();
    }

    /// <summary>
    /// Makes one auto-start attempt, when the preference and the back-off allow it.
    /// </summary>
    private async Task MaybeLaunchAsync(CancellationToken cancellationToken)
    {
        if (!_autoStart() || _gaveUp)
        {
            return;
        }

        var now = _time.GetUtcNow();
        // The back-off applies only once an attempt has been made, so the first launch of an
        // episode happens on the round that confirms Down.
        if (_attempts > 0 && now < _nextAttemptAt)
        {
            return;
        }

        // This is checked after the delay, so give-up happens once the last delay has run out, not
        // right after the third attempt.
        if (_attempts >= MaxLaunchAttempts)
        {
            // One-shot per episode: the first round past the budget logs; later rounds fall
            // through the _gaveUp check above.
            _gaveUp = true;
            // The count in this message is a fixed string and does not follow MaxLaunchAttempts.
            _log.Warn("Giving up on starting the probe after 3 attempts");
            return;
        }

        await LaunchAsync(cancellationToken);
    }

    /// <summary>
    /// Calls the strategy, counts against the budget, and arms the escalated back-off —
    /// shared by the automatic attempts and the manual retry.
    /// </summary>
    /// <remarks>
    /// A launcher that throws is contained: the attempt counts as
    /// <see cref="LaunchResult.Failed"/> and the next attempt waits on the back-off.
    /// </remarks>
    private async Task<LaunchResult> LaunchAsync(CancellationToken cancellationToken)
    {
        LaunchResult result;
        try
        {
            result = await _launcher.StartAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.Warn($"The probe launcher failed ({ex.GetType().Name})");
            result = LaunchResult.Failed;
        }

        _attempts++;
        // The index is the attempt just made, minus one, clamped: after attempt 1 the wait is 30
        // s, after 2 it is 2 min, and after 3 or more it is 10 min.
        _nextAttemptAt = _time.GetUtcNow() + LaunchDelays[Math.Min(_attempts, LaunchDelays.Length) - 1];
        _log.Info($"Probe start attempt {_attempts}: {result}");
        return result;
    }

    private ProbeSnapshot Publish()
    {
        // Pending is the inverse of _resolved, so the view can tell the initial placeholder Down
        // apart from a confirmed Down.
        Current = new ProbeSnapshot(
            _state,
            Pending: !_resolved,
            _status,
            _reasons,
            _attempts,
            _gaveUp);
        return Current;
    }

    /// <summary>
    /// Evaluates, from one successful round, which attention reasons are active — in the
    /// resolution order (<see cref="AttentionReason"/>). Empty when the probe is healthy.
    /// </summary>
    public static IReadOnlyList<AttentionReason> EvaluateReasons(CollectionStatusResponse status)
    {
        var reasons = new List<AttentionReason>();

        // Disabled sources are ignored even when they report errors, so switching a source off
        // clears its attention.
        if (status.Sources.Any(static s => s.Enabled
            && (s.State is CollectionState.Error
                or CollectionState.FolderNotFound
                || s.LastErrorCode is not null
                || s.FilesWithErrors > 0)))
        {
            reasons.Add(AttentionReason.SourceError);
        }

        if (status.Backup.LastErrorCode is not null)
        {
            reasons.Add(AttentionReason.BackupError);
        }

        if (status.LastDowntime is { HistoryMayBeLost: true })
        {
            reasons.Add(AttentionReason.HistoryGap);
        }

        return reasons;
    }

    /// <summary>
    /// One poll round's reads: the liveness ping, then the collection status. Returns
    /// <see langword="null"/> when liveness does not report OK.
    /// </summary>
    private async Task<CollectionStatusResponse?> TryReadAsync(CancellationToken cancellationToken)
    {
        var health = await GetAsync(
            "api/health",
            ContractsJsonContext.Default.HealthResponse,
            cancellationToken);
        // A null health, whether from a non-success status or a null body, fails this check the
        // same way as a wrong status text.
        if (health?.Status != HealthResponse.OkStatus)
        {
            // A non-success status or a body that is not the expected liveness shape is a
            // failed round — no fallback to the status endpoint.
            return null;
        }

        return await GetAsync(
            "api/collection/status",
            ContractsJsonContext.Default.CollectionStatusResponse,
            cancellationToken);
    }

    /// <summary>
    /// A bounded GET — the cancellation token and <see cref="RequestTimeout"/> combined with
    /// a link, so a quitting companion cancels the read and a hung network times it out
    /// instead of blocking forever. Returns <see langword="null"/> on a non-success status
    /// and on a transport, timeout or JSON failure, so the round counts as failed.
    /// </summary>
    /// <remarks>
    /// The body is read with the resolved type information from the contracts module.
    /// </remarks>
    private async Task<T?> GetAsync<T>(
        string route,
        JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
        where T : class
    {
        // The timeout source runs on the injected clock, so with a fake TimeProvider request
        // timeouts fire only when the fake time advances.
        using var limit = new CancellationTokenSource(RequestTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            limit.Token);
        // A refused connection, a timeout or a malformed body is a failed round; only the
        // caller's cancellation propagates.
        try
        {
            using var response = await _http.GetAsync(route, linked.Token);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync(typeInfo, linked.Token);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested
            && ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
