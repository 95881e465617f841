namespace TokensUsage.Probe.Storage;

/// <summary>
/// Comparison that matches what the filesystem would consider the same directory.
///
/// Two spellings of one directory must not both be stored — both would ingest it and every token row
/// would appear twice.
/// </summary>
public static class DataSourcePaths
{
    /// <summary>
    /// The key under which a normalized root is stored, so that the unique index agrees with the
    /// filesystem about what is a duplicate.
    ///
    /// Case is folded only where it is known to collide — macOS and Windows. Folding unconditionally would
    /// merge <c>/data/Claude</c> and <c>/data/claude</c> on Linux, where they are genuinely different
    /// directories, and dropping the second one would silently stop its events.
    /// </summary>
    public static string ComparisonKey(string normalizedRoot)
    {
        // Linux and other platforms keep the exact spelling, because their filesystems treat
        // differently cased names as distinct.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return normalizedRoot;
        }

        // Invariant upper-casing keeps the key independent of the current culture, so the same
        // path always yields the same stored key.
        return normalizedRoot.ToUpperInvariant();
    }

    /// <summary>
    /// Ordinal comparison of the keys, so any case folding comes only from ComparisonKey and stays
    /// consistent with the unique index.
    /// </summary>
    public static bool AreSame(string a, string b) => string.Equals(ComparisonKey(a), ComparisonKey(b), StringComparison.Ordinal);
}
