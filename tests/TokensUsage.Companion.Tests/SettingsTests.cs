using TokensUsage.Companion.Configuration;

namespace TokensUsage.Companion.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_default_when_missing_or_broken_and_round_trip_through_companion_json()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "companion.json");
        var log = new ListLog();
        Assert.Equal(CompanionSettings.Default, CompanionConfig.Load(path, log));
        Assert.Equal(new Uri("http://127.0.0.1:47800/"), CompanionSettings.Default.ProbeUrl);

        var saved = CompanionSettings.Default with { AutoStartProbe = false, StartWithSystem = false };
        CompanionConfig.Save(path, saved);
        Assert.Equal(saved, CompanionConfig.Load(path, log));
        Assert.Empty(log.Lines);

        File.WriteAllText(path, "{ not json");
        Assert.Equal(CompanionSettings.Default, CompanionConfig.Load(path, log));
        Assert.Single(log.Lines);
    }

    [Fact]
    public void Start_with_system_creates_and_removes_the_login_entry()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        var entry = StartWithSystem.EntryPath(CompanionPlatform.Linux);
        Assert.Equal(Path.Combine(home, "autostart", "TokensUsage.Companion.desktop"), entry);

        StartWithSystem.Apply(true, CompanionPlatform.Linux, ["/opt/companion/TokensUsage.Companion"], new ListLog());
        Assert.Contains("Exec=\"/opt/companion/TokensUsage.Companion\"", File.ReadAllText(entry));

        StartWithSystem.Apply(false, CompanionPlatform.Linux, ["/opt/companion/TokensUsage.Companion"], new ListLog());
        Assert.False(File.Exists(entry));
    }
}
