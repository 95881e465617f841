using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace TokensUsage.Web.Services;

/// <summary>The outcome of one API call: its status, the body read on success and the problem's detail on a refusal.</summary>
public sealed record ApiResult<T>(ApiStatus Status, T? Value = default, string? ProblemDetail = null)
{
    [MemberNotNullWhen(true, nameof(Value))]
    public bool IsOk => Status == ApiStatus.Ok && Value is not null;

    /// <summary>Any 2xx is Ok (201 on create, 202 on scan); 400, 404 and 409 keep their meaning; the rest failed.</summary>
    public static ApiStatus StatusOf(HttpStatusCode code) => code switch
    {
        >= HttpStatusCode.OK and < HttpStatusCode.Ambiguous => ApiStatus.Ok,
        HttpStatusCode.BadRequest => ApiStatus.BadRequest,
        HttpStatusCode.NotFound => ApiStatus.NotFound,
        HttpStatusCode.Conflict => ApiStatus.Conflict,
        _ => ApiStatus.Failed,
    };
}
