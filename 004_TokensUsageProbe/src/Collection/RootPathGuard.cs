namespace TokensUsage.Probe.Collection;

/// <summary>The outcome of <see cref="RootPathGuard.Check"/>: the normalized root, or null with the reason.</summary>
public readonly record struct RootPathCheck(string? NormalizedPath, RootPathProblem Problem);

/// <summary>
/// The rules a folder must meet to be a data source's root: a local, absolute, existing
/// directory that is not a drive root, not a link and readable.
/// </summary>
public static class RootPathGuard
{
    /// <summary>
    /// The absolute form of a path without trailing separators, so two spellings of one folder
    /// compare equal. A drive root keeps its separator.
    /// </summary>
    public static string Normalize(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length < root.Length ? root : trimmed;
    }

    /// <summary>Whether a directory is a link (symbolic link, junction, reparse point) or cannot be listed.</summary>
    public static bool IsLinkOrUnreadable(string directory) => Inspect(directory) != RootPathProblem.None;

    /// <summary>
    /// Checks a root typed by the user. <c>~</c> at the start stands for <paramref name="home"/>;
    /// any other relative path is refused.
    /// </summary>
    public static RootPathCheck Check(string? path, string home)
    {
        if (string.IsNullOrWhiteSpace(path)) { return new(null, RootPathProblem.Blank); }
        var trimmed = path.Trim();
        if (trimmed == "~" || trimmed.StartsWith("~/", StringComparison.Ordinal) || trimmed.StartsWith("~\\", StringComparison.Ordinal))
        {
            trimmed = Path.Join(home, trimmed[1..]);
        }

        // Network paths, and a ':' anywhere but after a drive letter, are not local folders.
        var colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal)
            || (colon >= 0 && (colon != 1 || !char.IsAsciiLetter(trimmed[0]) || trimmed.IndexOf(':', 2) >= 0)))
        {
            return new(null, RootPathProblem.NotLocal);
        }
        if (!Path.IsPathFullyQualified(trimmed)) { return new(null, RootPathProblem.NotAbsolute); }

        string normalized;
        try { normalized = Normalize(trimmed); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new(null, RootPathProblem.Unreadable);
        }
        if (string.Equals(normalized, Path.GetPathRoot(normalized), StringComparison.Ordinal))
        {
            return new(null, RootPathProblem.DriveRoot);
        }
        if (!Directory.Exists(normalized)) { return new(null, RootPathProblem.Missing); }

        var problem = Inspect(normalized);
        return problem == RootPathProblem.None ? new(normalized, problem) : new(null, problem);
    }

    private static RootPathProblem Inspect(string directory)
    {
        try
        {
            var info = new DirectoryInfo(directory);
            if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return RootPathProblem.Link;
            }
            // Listing one entry proves the folder can be read.
            using var entries = Directory.EnumerateFileSystemEntries(directory).GetEnumerator();
            entries.MoveNext();
            return RootPathProblem.None;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return RootPathProblem.Unreadable;
        }
    }
}
