using System.Globalization;
using TokensUsage.Contracts;

namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// One day's window, in local calendar time, as unix-ms [<see cref="StartMs"/>, <see cref="EndMs"/>).
/// </summary>
internal readonly record struct DayBound(DateOnly Date, long StartMs, long EndMs);

/// <summary>
/// A resolved inclusive date range — everything the time classifiers need, per day.
/// </summary>
internal sealed record PeriodRange(DateOnly From, DateOnly To, IReadOnlyList<DayBound> Days)
{
    /// <summary>The first millisecond of the first day — the DB query window start.</summary>
    public long StartMs => Days[0].StartMs;

    /// <summary>The first millisecond <b>after</b> the last day — the DB query window end.</summary>
    public long EndMs => Days[^1].EndMs;
}

/// <summary>
/// Resolves the common period query parameters (<see cref="PeriodQuery"/>) into concrete,
/// timezone-aware day bounds, and defines the preset semantics. Day boundaries
/// follow the probe's current timezone.
/// </summary>
internal sealed class PeriodResolver
{
    /// <summary>Maximum span accepted for an explicit from..to range — keeps queries bounded.</summary>
    private const int MaxDays = 366;

    /// <summary>Inclusive bounds accepted for explicit from..to dates: 2000-01-01..2099-12-31.</summary>
    public static readonly DateOnly MinSupportedDay = new(2000, 1, 1);
    /// <summary>
    /// Upper bound keeps AddDays(1) in Range and unix-ms conversion well inside DateOnly and
    /// DateTimeOffset limits.
    /// </summary>
    public static readonly DateOnly MaxSupportedDay = new(2099, 12, 31);

    private readonly TimeProvider _clock;

    public PeriodResolver(TimeProvider clock) => _clock = clock;

    /// <summary>Today's date in the probe's current timezone.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>First day of <paramref name="day"/>'s calendar month.</summary>
    public static DateOnly MonthStart(DateOnly day) => new(day.Year, day.Month, 1);

    /// <summary>Last day of <paramref name="day"/>'s calendar month.</summary>
    public static DateOnly MonthEnd(DateOnly day)
        => new(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month));

    /// <summary>Builds a range for any two dates (already validated/clamped by the caller).</summary>
    public PeriodRange Range(DateOnly from, DateOnly to)
    {
        var zone = _clock.LocalTimeZone;
        // Capacity is the inclusive day count, e.g. 1st..31st gives 31 entries.
        var days = new List<DayBound>(to.DayNumber - from.DayNumber + 1);
        // Each day's end is reused as the next day's start, so windows are contiguous with no gap
        // or overlap even across DST shifts, where a day may be 23 or 25 hours.
        var start = StartOfDay(zone, from);
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var end = StartOfDay(zone, day.AddDays(1));
            days.Add(new DayBound(day, start.ToUnixTimeMilliseconds(), end.ToUnixTimeMilliseconds()));
            start = end;
        }
        return new PeriodRange(from, to, days);
    }

    /// <summary>
    /// Resolves the request's period: <c>period=</c> preset, explicit <c>from</c>/<c>to</c>, or a
    /// default (current month up to today) when no range parameter is given at all.
    /// Invalid or conflicting combinations produce a 400-style problem result.
    /// </summary>
    public bool TryResolve(PeriodQuery query, out PeriodRange range, out IResult? error)
    {
        range = null!;
        error = null;

        var hasPreset = !string.IsNullOrWhiteSpace(query.Period);
        var hasFrom = !string.IsNullOrWhiteSpace(query.From);
        var hasTo = !string.IsNullOrWhiteSpace(query.To);
        // Read once so every preset and the default range share the same "today" even if the clock
        // crosses midnight mid-request.
        var today = Today;

        if (hasPreset && (hasFrom || hasTo))
        {
            error = ApiProblems.BadRequest(
                "Período ambíguo", "Informe 'period' ou o par 'from'/'to', não os dois.");
            return false;
        }
        if (hasPreset)
        {
            // Case-insensitive name match; a numeric string like "1" is rejected because only
            // names are compared.
            if (!ParseEnum<PeriodPreset>(query.Period, out var preset))
            {
                error = ApiProblems.BadRequest(
                    "Período desconhecido",
                    $"'period' deve ser um de: {string.Join(", ", Enum.GetNames<PeriodPreset>())}.");
                return false;
            }
            (DateOnly From, DateOnly To) bounds = preset switch
            {
                PeriodPreset.Today => (today, today),
                PeriodPreset.Last7Days => (today.AddDays(-6), today),
                PeriodPreset.Last30Days => (today.AddDays(-29), today),
                PeriodPreset.All => (MinSupportedDay, today),
                _ => (MonthStart(today), today),
            };
            range = Range(bounds.From, bounds.To);
            return true;
        }

        // Exactly one of from/to given; both absent falls through to the default range below.
        if (hasFrom != hasTo)
        {
            error = ApiProblems.BadRequest("Período incompleto", "Informe 'from' e 'to' juntos.");
            return false;
        }
        if (!hasFrom)
        {
            // No period parameters at all: current month up to today.
            range = Range(MonthStart(today), today);
            return true;
        }

        if (!TryParseDay(query.From, out var from) || !TryParseDay(query.To, out var to))
        {
            error = ApiProblems.BadRequest(
                "Data inválida", "'from' e 'to' devem estar no formato yyyy-MM-dd.");
            return false;
        }
        // Only from's lower and to's upper limits are checked here; the from > to check below
        // covers the other ends.
        if (from < MinSupportedDay || to > MaxSupportedDay)
        {
            error = ApiProblems.BadRequest(
                "Data fora do intervalo",
                $"As datas devem estar entre {MinSupportedDay:yyyy-MM-dd} e {MaxSupportedDay:yyyy-MM-dd}.");
            return false;
        }
        if (from > to)
        {
            error = ApiProblems.BadRequest("Período invertido", "'from' não pode ser depois de 'to'.");
            return false;
        }
        // Inclusive count: 2024-01-01..2024-12-31 is 366 days and passes; one more day is
        // rejected. Presets skip this limit; All spans every supported day up to today.
        if (to.DayNumber - from.DayNumber + 1 > MaxDays)
        {
            error = ApiProblems.BadRequest(
                "Período longo demais", $"O período pode ter no máximo {MaxDays} dias.");
            return false;
        }

        range = Range(from, to);
        return true;
    }

    /// <summary>Matches <paramref name="text"/> against enum member names, case-insensitively.</summary>
    public static bool ParseEnum<T>(string? text, out T value) where T : struct, Enum
    {
        value = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        foreach (var name in Enum.GetNames<T>())
        {
            if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase))
            {
                // Parses the declared name rather than the input text, so the casing of the input
                // never matters.
                value = Enum.Parse<T>(name);
                return true;
            }
        }
        return false;
    }

    /// <summary>Strict yyyy-MM-dd parse — never falls back to <see cref="DateTime.Parse(string)"/> culture heuristics.</summary>
    private static bool TryParseDay(string? text, out DateOnly day)
        => DateOnly.TryParseExact(
            text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);

    /// <summary>
    /// Local midnight for <paramref name="day"/> in <paramref name="zone"/>. When midnight does
    /// not exist (a DST gap), the local time moves forward in 15-minute steps to the first valid
    /// one; when it is ambiguous (a fall-back overlap), the larger offset — the first
    /// occurrence — is used.
    /// </summary>
    private static DateTimeOffset StartOfDay(TimeZoneInfo zone, DateOnly day)
    {
        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // Steps forward until the wall time exists, e.g. a zone springing from 00:00 to 01:00
        // yields 01:00. Terminates because DST gaps are finite.
        while (zone.IsInvalidTime(local))
        {
            local = local.AddMinutes(15);
        }
        var offset = zone.IsAmbiguousTime(local)
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }
}
