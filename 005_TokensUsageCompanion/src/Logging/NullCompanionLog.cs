namespace TokensUsage.Companion.Logging;

/// <summary>A log that drops every line.</summary>
public sealed class NullCompanionLog : ICompanionLog
{
    public static NullCompanionLog Instance { get; } = new();

    private NullCompanionLog()
    {
    }

    public void Info(string message)
    {
    }

    public void Warn(string message, Exception? exception = null)
    {
    }
}
