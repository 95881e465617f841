using System.Globalization;
using System.Resources;

namespace TokensUsage.Companion.Ui;

/// <summary>
/// The tray's own vocabulary: the states the probe reports and the menu around them.
///
/// This just picks the right key. The wording, and the language, live in
/// Resources/Strings.resx, and the .NET runtime does the cultural selection.
/// </summary>
public sealed class Texts(CultureInfo culture)
{
    private static readonly ResourceManager Manager =
        new("TokensUsage.Companion.Resources.Strings", typeof(Texts).Assembly);

    public CultureInfo Culture { get; } = culture;

    /// <summary>
    /// Culture is passed explicitly, so lookups follow this instance's culture rather than the
    /// calling thread's.
    /// </summary>
    public string this[string key] =>
        Manager.GetString(key, Culture) ?? key; // a missing key shows its name, not blank

    /// <summary>
    /// Formatting uses the same culture, so numbers and dates match the language of the template.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(Culture, this[key], args);
}
