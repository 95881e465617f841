namespace TokensUsage.Probe.Collection;

/// <summary>
/// Machine-stable codes shown in the UI and persisted as collection errors.
/// </summary>
public static class CollectionErrorCodes
{
    /// <summary>
    /// Values are lower-case and hyphenated so they line up with FromParseReason output for
    /// underscored parser reasons.
    /// </summary>
    public const string InvalidJson = "invalid-json";

    /// <summary>
    /// Raised when a physical history line has an unusable text/JSON shape, such as invalid UTF-8
    /// or a single line larger than the reader accepts. Distinct from <see cref="InvalidJson"/>.
    /// </summary>
    public const string InvalidLineEncodingOrSize = "invalid-line-encoding-or-size";

    public const string MissingSessionId = "missing-session-id";

    /// <summary>
    /// Raised when a logical usage event has tokens but no request identity. Distinct from
    /// <see cref="MissingSessionId"/>.
    /// </summary>
    public const string MissingRequestIdentity = "missing-request-identity";
    public const string InvalidModel = "invalid-model";
    public const string InvalidTimestamp = "invalid-timestamp";
    public const string MissingTokenFields = "missing-token-fields";
    public const string InvalidTokenCount = "invalid-token-count";

    /// <summary>
    /// Raised when a reported cache breakdown is smaller than its own components.
    /// </summary>
    public const string CacheBreakdownExceedsTotal = "cache-breakdown-exceeds-total";

    /// <summary>
    /// Raised when a client-reported request cost is a negative or non-finite number.
    /// </summary>
    public const string InvalidReportedCost = "invalid-reported-cost";

    public const string InvalidProvider = "invalid-provider";
    public const string InvalidArchive = "invalid-archive";
    public const string ArchiveTooLarge = "archive-too-large";
    public const string FileLocked = "file-locked";
    public const string AccessDenied = "access-denied";
    public const string IoError = "io-error";
    public const string DatabaseError = "database-error";
    public const string RootIsLinkOrUnreadable = "root-is-link-or-unreadable";

    /// <summary>Raised when a tool's legacy root no longer exists.</summary>
    public const string LegacyRootNotFound = "legacy-root-not-found";

    /// <summary>
    /// Raised when a tool's legacy root is still in use.
    /// </summary>
    public const string LegacyRootInUse = "legacy-root-in-use";

    /// <summary>
    /// Maps a scanner parse failure reason onto a machine code by swapping underscores for hyphens.
    /// </summary>
    public static string FromParseReason(string reason)
    {
        // Example: a reason of "invalid_json" maps to InvalidJson. The result is not checked
        // against All, so an unknown reason yields a code outside this list.
        return reason.Replace('_', '-');
    }

    /// <summary>
    /// These strings are persisted and shown in the UI; renaming one orphans stored errors, and a
    /// new code must be added here as well as declared above.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        InvalidJson,
        InvalidLineEncodingOrSize,
        MissingSessionId,
        MissingRequestIdentity,
        InvalidModel,
        InvalidTimestamp,
        MissingTokenFields,
        InvalidTokenCount,
        CacheBreakdownExceedsTotal,
        InvalidReportedCost,
        InvalidProvider,
        InvalidArchive,
        ArchiveTooLarge,
        FileLocked,
        AccessDenied,
        IoError,
        DatabaseError,
        RootIsLinkOrUnreadable,
        LegacyRootNotFound,
        LegacyRootInUse,
    ];
}
