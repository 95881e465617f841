namespace TokensUsage.Companion.Ui;

/// <summary>
/// Formatting pure functions ported from Panel.jsx. Zero Avalonia dependency.
/// Every string flows through <see cref="Texts"/>; invariant culture <c>0.00</c> never reaches the UI.
///
/// Currency is left-anchored: USD is already the common case and the handoff
/// has no CNY display unit, so there is nothing to settle yet.
/// </summary>
public sealed class PanelFormat
{
    /// <summary>
    /// Culture and every literal come from this one source, so a culture change reaches all the
    /// formats together.
    /// </summary>
    private readonly Texts texts;

    public PanelFormat(Texts texts) => this.texts = texts;

    /// <summary>
    /// §3.2 tiers: >= 0.01 → 2-place; [0.0001,0.01) → 4-place; (0,0.0001) → "&lt; $0.0001"; zero → $0.00.
    /// </summary>
    public string Usd(decimal value)
    {
        var culture = texts.Culture;
        var prefix = texts["UsdPrefix"];
        var sign = value < 0 ? "-" : "";
        var magnitude = Math.Abs(value);

        // Zero joins the two-place tier, so 0 prints as the prefix followed by 0.00 rather than
        // the less-than form. For example, 0.005 rounds away from zero to 0.01, while 0.00999
        // stays in this tier as 0.01 only if it is at least 0.01.
        if (magnitude == 0m || magnitude >= 0.01m)
        {
            // The sign is written before the prefix, so -1.5 becomes "-" then prefix then "1.50".
            // Rounding happens before N2, so midpoints always round away from zero, whatever N2
            // does with the culture.
            return sign + prefix + decimal.Round(magnitude, 2, MidpointRounding.AwayFromZero).ToString("N2", culture);
        }

        if (magnitude >= 0.0001m)
        {
            return sign + prefix + decimal.Round(magnitude, 4, MidpointRounding.AwayFromZero).ToString("N4", culture);
        }

        // Any magnitude below 0.0001 lands here, including negative values. The sign is dropped,
        // so -0.00005 prints the same as 0.00005.
        return "< " + prefix + 0.0001m.ToString("N4", culture);
    }

    /// <summary>§3.3: thousands k/M/B.</summary>
    public string Tokens(long value)
    {
        var culture = texts.Culture;
        // The value is widened to decimal before Math.Abs, since Math.Abs(long.MinValue) would
        // overflow and throw.
        var magnitude = Math.Abs((decimal)value);

        if (magnitude < 1000m)
        {
            // Values under 1000 keep full digits with culture grouping, for example 999 prints as
            // "999".
            return value.ToString("N0", culture);
        }

        // The handoff tests the *displayed* magnitude, not the raw value:
        // .toFixed(1) on 999,950 / 1000 gives "1000.0", so it reads as M, not as 1000.0k.
        // Promote whenever the one-decimal rendering would print "1000.0".
        var (divisor, key) = magnitude < 999_950m ? (1_000m, "CompactThousand")
            : magnitude < 999_950_000m ? (1_000_000m, "CompactMillion")
            : (1_000_000_000m, "CompactBillion");

        // Dividing the signed value keeps negatives. For example, 1,234,567 / 1,000,000 gives
        // "1.2" followed by the million suffix, and 999,949 gives "999.9" followed by the thousand
        // suffix.
        return ((decimal)value / divisor).ToString("N1", culture) + texts[key];
    }

    /// <summary>§3.4: whole percent; "&lt;1%" below 0.5%.</summary>
    public string Percent(decimal ratio)
    {
        // Only strictly positive ratios below 0.005 get the floor text, because P0 would round
        // them to 0%. Zero and negative ratios format normally, so 0 shows 0%.
        if (ratio > 0m && ratio < 0.005m)
        {
            // Formatting 0.01 through P0 gives the culture's own 1% text, so the "<" sits in front
            // of a correctly localised percent.
            return "<" + 0.01m.ToString("P0", texts.Culture); // Culture handles the %-suffix space rule
        }

        return ratio.ToString("P0", texts.Culture);
    }

    /// <summary>
    /// The pattern is a localised resource rather than a fixed string, so day labels follow each
    /// culture's order for day and month.
    /// </summary>
    public string ChartDay(DateOnly value) => value.ToString(texts["ChartDayFormat"], texts.Culture);
}
