namespace TokensUsage.Core.Pricing;

/// <param name="From">Inclusive.</param>
/// <param name="To">Exclusive.</param>
public sealed record PeakWindow(TimeOnly From, TimeOnly To);

/// <summary>
/// A daily peak/off-peak split. Off-peak pricing (Google 2.5 Pro) exists because
/// demand is lower in the PST evenings. Day times are UTC,
/// matching <c>pricing.json</c>. Peak applies on the listed days within a window;
/// a listed day with no window covering the instant is off peak.
/// </summary>
public sealed record PeakSchedule(IReadOnlyList<DayOfWeek> Days, IReadOnlyList<PeakWindow> Windows)
{
    /// <summary>
    /// An empty Days or Windows list means the instant is never peak.
    /// </summary>
    public bool IsPeak(DateTimeOffset instant)
    {
        // The instant is converted to UTC before reading the weekday and time, so an offset
        // timestamp near midnight is judged by its UTC day.
        var day = instant.UtcDateTime;
        if (!Days.Contains(day.DayOfWeek)) return false;
        var time = TimeOnly.FromDateTime(day);
        // Windows cannot wrap past midnight: a window whose From is later than its To matches no
        // time, so an overnight window has to be split in two.
        return Windows.Any(w => time >= w.From && time < w.To);
    }
}
