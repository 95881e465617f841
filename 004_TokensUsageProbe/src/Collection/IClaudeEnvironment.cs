namespace TokensUsage.Probe.Collection;

/// <summary>Environment view the history detector needs.</summary>
public interface IClaudeEnvironment
{
    /// <summary>Gets an environment variable, or <c>null</c> if unset.</summary>
    string? GetVariable(string name);

    /// <summary>The path equal to %USERPROFILE% / $HOME.</summary>
    string GetHomeDirectory();
}
