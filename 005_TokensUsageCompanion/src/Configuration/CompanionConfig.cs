using System.Text.Json;
using TokensUsage.Companion.Logging;

namespace TokensUsage.Companion.Configuration;

/// <summary>Reads and writes <see cref="CompanionSettings"/> as <c>companion.json</c>.</summary>
public static class CompanionConfig
{
    /// <summary>The probe's loopback address (its <c>urls</c> setting).</summary>
    public static readonly Uri DefaultProbeUrl = new("http://127.0.0.1:47800/");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultPath() => Path.Combine(CompanionPaths.CurrentDirectory(), "companion.json");

    /// <summary>The saved settings, or the defaults when nothing is saved or the file can't be read.</summary>
    public static CompanionSettings Load(string path, ICompanionLog log)
    {
        if (!File.Exists(path))
        {
            return CompanionSettings.Default;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<CompanionSettings>(File.ReadAllText(path), Options);
            if (settings?.ProbeUrl is not null)
            {
                return settings;
            }

            log.Warn("companion.json holds no settings; using the defaults");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Warn("Could not read companion.json; using the defaults", ex);
        }

        return CompanionSettings.Default;
    }

    /// <summary>Writes the settings; I/O failures reach the caller.</summary>
    public static void Save(string path, CompanionSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
    }
}
