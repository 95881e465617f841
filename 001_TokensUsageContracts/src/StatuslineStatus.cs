/*
 * Snapshot of the statusline setup: command, config path, install flag and last receipt time.
 */
namespace TokensUsage.Contracts;

public sealed record StatuslineStatus(string Command, string ConfigPath, bool ScriptInstalled, DateTimeOffset? LastReceivedAt);
