namespace TokensUsage.Probe.Collection;

/// <summary>What a scan did with one history file.</summary>
internal enum FileScanKind
{
    /// <summary>The file was skipped.</summary>
    Skipped,

    /// <summary>The file was read.</summary>
    Read,

    /// <summary>Reading the file failed.</summary>
    Failed,

    /// <summary>The file disappeared before it was read.</summary>
    Vanished,
}
