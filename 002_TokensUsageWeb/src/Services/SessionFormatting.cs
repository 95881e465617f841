/*
 * Turns a session length into localized text: anything under a minute gets a fixed phrase, and
 * longer spans are split into hours and minutes.
 */
using Microsoft.Extensions.Localization;

namespace TokensUsage.Web.Services;

public static class SessionFormatting
{
    public static string Duration(this IStringLocalizer<SharedResource> localizer, TimeSpan value)
    {
        if (value < TimeSpan.FromMinutes(1))
            return localizer["DurationLessThanMinute"].Value;

        // Truncates, so 125.9 minutes gives 2 hours and "05".
        long totalMinutes = (long)value.TotalMinutes;
        long hours = totalMinutes / 60;
        long minutes = totalMinutes % 60;
        return hours > 0
            ? localizer["DurationHoursMinutes", hours.ToString("N0"), minutes.ToString("00")].Value
            : localizer["DurationMinutes", minutes.ToString("N0")].Value;
    }
}
