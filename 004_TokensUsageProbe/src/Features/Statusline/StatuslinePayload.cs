using System.Text.Json;

namespace TokensUsage.Probe.Features.Statusline;

/// <summary>
/// One usage window from the runner's `rate_limits` object: percent used and the instant the
/// quota resets. The two keys it is read from (`five_hour`, `seven_day`) keep the status
/// line's exact spelling.
/// </summary>
internal sealed record StatuslineWindow(string Name, double UsedPercentage, long? ResetsAtMs);

/// <summary>
/// The documented status-line payload, bounds-checked leniently: a window whose percentage is
/// missing or outside 0–100 is dropped, and a reset time that cannot be a date is dropped.
/// A field of the wrong type is left out.
/// </summary>
internal sealed record StatuslinePayload(
    string? TranscriptPath, IReadOnlyList<StatuslineWindow> Windows)
{
    // Last second of 9999-12-31 UTC, in seconds since the epoch.
    private const double MaxResetSeconds = 253_402_300_799;

    /// <summary>Reads the transcript path and the 5-hour / 7-day windows from the payload.</summary>
    public static StatuslinePayload Parse(JsonElement root)
    {
        string? transcriptPath = null;
        var windows = new List<StatuslineWindow>(2);

        // Kept so Parse never throws on a non-object root. It yields no path and no windows.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new StatuslinePayload(transcriptPath, windows);
        }

        if (root.TryGetProperty("transcript_path", out var pathElement) &&
            pathElement.ValueKind == JsonValueKind.String)
        {
            transcriptPath = pathElement.GetString();
        }

        if (root.TryGetProperty("rate_limits", out var limits) &&
            limits.ValueKind == JsonValueKind.Object)
        {
            // The JSON key is stored unchanged as the window name, so consumers match on the
            // status line's own spelling.
            AddWindow(windows, limits, "five_hour", "five_hour");
            AddWindow(windows, limits, "seven_day", "seven_day");
        }

        return new StatuslinePayload(transcriptPath, windows);
    }

    private static void AddWindow(
        List<StatuslineWindow> windows, JsonElement limits, string property, string name)
    {
        // A window failing any check is dropped whole, not clamped. A percentage of 0 or 100 is
        // kept, while NaN, infinity or 100.5 drops the window.
        if (!limits.TryGetProperty(property, out var window) ||
            window.ValueKind != JsonValueKind.Object ||
            !window.TryGetProperty("used_percentage", out var usedElement) ||
            usedElement.ValueKind != JsonValueKind.Number ||
            !usedElement.TryGetDouble(out var used) ||
            !double.IsFinite(used) || used is < 0 or > 100)
        {
            return;
        }

        long? resetsAtMs = null;
        if (window.TryGetProperty("resets_at", out var resetsElement) &&
            resetsElement.ValueKind == JsonValueKind.Number &&
            resetsElement.TryGetDouble(out var seconds) &&
            double.IsFinite(seconds) && seconds is > 0 and <= MaxResetSeconds)
        {
            // Seconds become whole milliseconds rounded half away from zero. For example, 1.0625 s
            // is 1062.5 ms and becomes 1063.
            resetsAtMs = (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
        }

        // The window is added even when the reset time was dropped, with ResetsAtMs left null.
        windows.Add(new StatuslineWindow(name, used, resetsAtMs));
    }
}
