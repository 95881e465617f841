/*
 * Declares a small logging sink for info messages and for warnings that can carry an exception.
 */
namespace TokensUsage.Companion.Logging;

public interface ICompanionLog
{
    void Info(string message);

    void Warn(string message, Exception? exception = null);
}
