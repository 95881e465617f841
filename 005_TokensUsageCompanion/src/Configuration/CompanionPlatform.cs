/*
 * Lists the three operating systems the companion can tell apart.
 */
namespace TokensUsage.Companion.Configuration;

public enum CompanionPlatform
{
    Windows,
    MacOS,
    Linux
}
