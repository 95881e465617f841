using System.Globalization;
using TokensUsage.Contracts;

namespace TokensUsage.Web.Services;

/// <summary>
/// The period a page shows: a preset, or a custom from/to range (yyyy-MM-dd, as the address and the
/// Probe carry it). The address without a period means <see cref="Default"/>.
/// </summary>
public sealed record PeriodRange
{
    /// <summary>The Probe's longest custom span, in days.</summary>
    public const int MaxDays = 366;

    public PeriodRange(PeriodPreset? preset, string? from, string? to)
    {
        Preset = preset;
        From = from;
        To = to;
    }

    public PeriodPreset? Preset { get; }

    public string? From { get; }

    public string? To { get; }

    public bool IsCustom => Preset is null;

    /// <summary>Month to date, the Probe's own default.</summary>
    public static PeriodRange Default { get; } = Of(PeriodPreset.MonthToDate);

    public static PeriodRange Of(PeriodPreset preset) => new(preset, null, null);

    /// <summary>Reads the address: a known preset name wins; otherwise from/to form a custom range; nothing gives the default.</summary>
    public static PeriodRange FromQuery(string? period, string? from, string? to)
    {
        if (Enum.TryParse(period, ignoreCase: true, out PeriodPreset preset) && Enum.IsDefined(preset))
            return Of(preset);
        return string.IsNullOrWhiteSpace(from) && string.IsNullOrWhiteSpace(to) ? Default : new(null, from, to);
    }

    /// <summary>Checks a custom range; returns the resource key of the problem (formatted with <see cref="MaxDays"/>) or null.</summary>
    public static string? Validate(string? from, string? to, out DateOnly fromDate, out DateOnly toDate)
    {
        toDate = default;
        if (string.IsNullOrWhiteSpace(from) | string.IsNullOrWhiteSpace(to))
        {
            fromDate = default;
            return "PeriodErrorRequired";
        }
        if (!TryParseDay(from, out fromDate) | !TryParseDay(to, out toDate))
            return "PeriodErrorInvalidDate";
        if (fromDate > toDate)
            return "PeriodErrorInverted";
        return toDate.DayNumber - fromDate.DayNumber + 1 > MaxDays ? "PeriodErrorTooLong" : null;
    }

    /// <summary>The query string the Probe reads: <c>period=…</c> or <c>from=…&amp;to=…</c>.</summary>
    public string ToApiQuery() => Preset is { } preset
        ? "period=" + preset
        : $"from={Uri.EscapeDataString(From ?? "")}&to={Uri.EscapeDataString(To ?? "")}";

    private static bool TryParseDay(string? text, out DateOnly day) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
}
