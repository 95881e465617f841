/*
 * Gives the outcome of a launch attempt: started, not supported, or failed.
 */
namespace TokensUsage.Companion.Launching;

public enum LaunchResult
{
    Started,
    NotSupported,
    Failed
}
