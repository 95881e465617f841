namespace TokensUsage.Probe.Collection;

public sealed class SystemClaudeEnvironment : IClaudeEnvironment
{
    public string? GetVariable(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>O diretório pessoal pode ser substituído pela variável <see cref="HomeOverrideVariable"/>,
    /// o que permite isolar o home nos testes.</summary>
    public string GetHomeDirectory()
    {
        string? overridden = Environment.GetEnvironmentVariable(HomeOverrideVariable);
        // An empty variable is treated as unset, so setting it to "" does not make the home
        // directory empty.
        return string.IsNullOrEmpty(overridden)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : overridden;
    }

    public const string HomeOverrideVariable = "TOKENSUSAGE_HOME_DIR";
}
