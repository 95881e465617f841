namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// The display name of a project is its path's last segment — the same rule the web UI's
/// project filter applies, so the two always agree and no name is ever stored.
/// </summary>
internal static class Names
{
    public static string? ProjectName(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // Trailing separators are dropped so "a/b/" names "b"; both slash kinds count.
        var trimmed = path.TrimEnd('/', '\\');
        if (trimmed.Length == 0)
            return path; // the path is nothing but separators — it is the name

        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        // With no separator left, the whole trimmed path is the name.
        return cut < 0 ? trimmed : trimmed[(cut + 1)..];
    }
}
