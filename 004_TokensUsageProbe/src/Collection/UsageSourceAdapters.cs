using TokensUsage.Contracts;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// The registered tool adapters, indexed by the tool each one reads.
/// </summary>
public sealed class UsageSourceAdapters
{
    private readonly Dictionary<DataSourceTool, IUsageSourceAdapter> _byTool;

    /// <exception cref="InvalidOperationException">Two adapters claim the same tool.</exception>
    public UsageSourceAdapters(IEnumerable<IUsageSourceAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);

        _byTool = new Dictionary<DataSourceTool, IUsageSourceAdapter>();
        foreach (var adapter in adapters)
        {
            // TryAdd rather than the indexer, so a second adapter for the same tool fails
            // construction instead of silently replacing the first.
            if (!_byTool.TryAdd(adapter.Tool, adapter))
            {
                throw new InvalidOperationException(
                    $"Duplicate adapter for {adapter.Tool}.");
            }
        }
    }

    /// <summary>Every registered adapter, in the tool's declaration order.</summary>
    public IEnumerable<IUsageSourceAdapter> All =>
        _byTool.OrderBy(pair => pair.Key).Select(pair => pair.Value);

    /// <summary>The adapter for <paramref name="tool"/>, or <c>null</c> if none is registered.</summary>
    public IUsageSourceAdapter? Find(DataSourceTool tool)
    {
        return _byTool.GetValueOrDefault(tool);
    }

    /// <summary>The adapter for a stored tool name, or <c>null</c> if it names none.</summary>
    public IUsageSourceAdapter? Find(string? toolName)
    {
        if (!TryParseTool(toolName, out var tool))
        {
            return null;
        }

        return Find(tool);
    }

    /// <summary>
    /// Parses a stored tool name back into its enum.
    /// </summary>
    /// <remarks>
    /// Accepts only an exact declared member name, never a number or another casing. Needs no
    /// registered adapter.
    /// </remarks>
    public static bool TryParseTool(string? toolName, out DataSourceTool tool)
    {
        tool = default;
        // Enum.TryParse alone would accept numeric strings such as "3" and, for flags, comma
        // lists; requiring an exact ordinal name match first rejects those and any other casing.
        return toolName is not null
            && Enum.GetNames<DataSourceTool>().Contains(toolName, StringComparer.Ordinal)
            && Enum.TryParse(toolName, out tool);
    }

    /// <summary>Parses a stored origin back into its enum, structurally exhaustive.</summary>
    public static bool TryParseOrigin(string? originName, out DataSourceOrigin origin)
    {
        origin = default;
        // Same exact-name gate as TryParseTool, so a stored number or differently cased origin
        // never parses.
        return originName is not null
            && Enum.GetNames<DataSourceOrigin>().Contains(originName, StringComparer.Ordinal)
            && Enum.TryParse(originName, out origin);
    }

    /// <summary>
    /// The prefilling label a folder suggests, cleaned to the label contract and falling back to
    /// <paramref name="fallback"/> when nothing usable remains.
    /// </summary>
    public static string LabelFromFolder(string rootPath, string fallback)
    {
        // Trailing separators are trimmed first because GetFileName returns an empty string for a
        // path ending in a separator.
        var name = Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Leading dots are dropped so a hidden folder such as ".claude" yields "claude"; control
        // characters are removed to satisfy the label contract.
        var cleaned = new string(name.TrimStart('.').Where(c => !char.IsControl(c)).ToArray());
        if (cleaned.Length > DataSourceLabels.MaxLength)
        {
            cleaned = cleaned[..DataSourceLabels.MaxLength];
        }

        // Trimming comes after truncation because the cut can expose a trailing space, which
        // IsValid rejects.
        cleaned = cleaned.Trim();
        // An all-dots or all-control folder name leaves nothing, so the fallback is used.
        return cleaned.Length > 0 ? cleaned : fallback;
    }
}
