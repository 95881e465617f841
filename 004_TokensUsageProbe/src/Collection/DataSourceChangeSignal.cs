using System.Threading.Channels;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Carries one signal from the moment a data source is persisted to the
/// collection loop. Notifications coalesce: one wake-up, whatever the caller of
/// <see cref="Notify"/> was doing when it was sent. The per-file manifest makes
/// the wake-ups it stands in front of cheap to replay, so losing count loses
/// nothing.
/// </summary>
public sealed class DataSourceChangeSignal
{
    /// <summary>
    /// A capacity of one with DropWrite means any number of Notify calls before a read leave a
    /// single pending wake-up.
    /// </summary>
    private readonly Channel<bool> _channel = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite
    });

    /// <summary>Wakes the collection loop, or does nothing if it is not waiting.</summary>
    public void Notify() => _channel.Writer.TryWrite(true);

    /// <summary>
    /// Waits for a notification. The wait ends after
    /// <paramref name="timeout"/> in any case, so the loop does not depend on
    /// this signal having been delivered: a save that writes and then fails to
    /// send it is still collected within one idle interval.
    /// </summary>
    public async Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked source lets the timeout end the wait without cancelling the caller's token.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);

        try
        {
            await _channel.Reader.ReadAsync(limit.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
    }
}
