namespace TokensUsage.Probe.Collection;

/// <summary>Why a root path is not usable, or <see cref="None"/> when it is.</summary>
public enum RootPathProblem
{
    /// <summary>The path is usable.</summary>
    None,

    /// <summary>The path is empty or whitespace.</summary>
    Blank,

    /// <summary>The path is not local.</summary>
    NotLocal,

    /// <summary>The path is not absolute.</summary>
    NotAbsolute,

    /// <summary>The path is a drive root.</summary>
    DriveRoot,

    /// <summary>The directory does not exist.</summary>
    Missing,

    /// <summary>The directory is a link.</summary>
    Link,

    /// <summary>The directory cannot be read.</summary>
    Unreadable,
}
