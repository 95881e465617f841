namespace TokensUsage.Probe.Features.Limits;

/// <summary>
/// A weekly limit window and the occasion of its next reset, when one is known. The next
/// reset exists only while a weekday anchor or a reported reset fixes it.
/// </summary>
internal readonly record struct WeekWindow(
    DateTimeOffset Start,
    DateTimeOffset? NextReset,
    bool ResetInformed);

/// <summary>
/// Where the calendar week sits once the provider reports no expiry of its own: the most
/// recent occurrence of the account's weekday at the configured minute in the given time
/// zone.
/// </summary>
internal static class WeeklyWindows
{
    /// <summary>
    /// The window plus the instant of its next occurrence, which is preferred only while a
    /// reported reset is missing, so one a tracker declares can never be contradicted.
    /// </summary>
    public static WeekWindow Resolve(
        DateTimeOffset now, TimeZoneInfo zone, int? dayOfWeek, int? minuteOfDay)
    {
        // Without a recorded plan anchor, week zero starts exactly seven days before the
        // moment of the query: a rolling 7-day limit window. ResetInformed is false, so the
        // next reset is not presented as an observed fact.
        if (dayOfWeek is null || minuteOfDay is null)
            return new WeekWindow(now.AddDays(-7).ToUniversalTime(), null, ResetInformed: false);

        int weekday = dayOfWeek.Value;
        int minute = minuteOfDay.Value;

        DateOnly today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        // The double modulo keeps the result in 0..6 even when the weekday difference is negative,
        // e.g. today Tuesday (2), anchor Friday (5): ((2-5)%7+7)%7 = 4 days back.
        int elapsed = (((int)today.DayOfWeek - weekday) % 7 + 7) % 7;
        DateOnly startDate = today.AddDays(-elapsed);
        DateTimeOffset start = ToUtc(startDate, minute, zone);
        // On the anchor weekday itself, before the configured minute, this week's start is still
        // in the future, so the window shifts back one week.
        if (start > now)
        {
            startDate = startDate.AddDays(-7);
            start = ToUtc(startDate, minute, zone);
        }

        // The next reset is computed from wall-clock dates rather than start + 7 days, so a DST
        // change inside the week keeps the same local minute.
        return new WeekWindow(start, ToUtc(startDate.AddDays(7), minute, zone), ResetInformed: true);
    }

    static DateTimeOffset ToUtc(DateOnly date, int minuteOfDay, TimeZoneInfo zone)
    {
        DateTime wall = date.ToDateTime(TimeOnly.MinValue).AddMinutes(minuteOfDay);
        // A wall time skipped by a spring-forward transition does not exist, so it moves one hour
        // later into valid time.
        if (zone.IsInvalidTime(wall)) wall = wall.AddHours(1);

        TimeSpan offset = zone.IsAmbiguousTime(wall)
            ? zone.GetAmbiguousTimeOffsets(wall).Max()
            : zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset).ToUniversalTime();
    }
}
