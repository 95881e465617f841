namespace TokensUsage.Probe.Collection;

/// <summary>The owner label contract shared by folder detection, creation, and rename.</summary>
public static class DataSourceLabels
{
    /// <summary>Labels are short; longer ones are almost certainly an accidental paste.</summary>
    public const int MaxLength = 40;

    /// <summary>
    /// Whether <paramref name="label"/> is usable as an owner label.
    /// </summary>
    /// <remarks>
    /// No control characters. No leading or trailing whitespace, so two labels never differ
    /// only by invisible padding.
    /// </remarks>
    public static bool IsValid(string? label)
    {
        // Length is checked before the index reads, so label[0] and label[^1] never run on an
        // empty string.
        return label is not null
            && label.Length is > 0 and <= MaxLength
            && !char.IsWhiteSpace(label[0])
            && !char.IsWhiteSpace(label[^1])
            && !label.Any(char.IsControl);
    }
}
