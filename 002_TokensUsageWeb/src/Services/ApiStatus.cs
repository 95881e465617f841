namespace TokensUsage.Web.Services;

/// <summary>
/// The outcome of a report request, distinguished enough for a page to word
/// each case sensibly.
/// </summary>
public enum ApiStatus
{
    /// <summary>The request succeeded and the body was read.</summary>
    Ok,

    /// <summary>The API could not be reached.</summary>
    Unavailable,

    /// <summary>The request itself was rejected as malformed.</summary>
    BadRequest,

    /// <summary>The wanted resource does not exist.</summary>
    NotFound,

    /// <summary>The request conflicted with the server's state.</summary>
    Conflict,

    /// <summary>Any other failure.</summary>
    Failed,
}
