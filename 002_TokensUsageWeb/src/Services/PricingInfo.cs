using Microsoft.AspNetCore.Components;
using TokensUsage.Contracts;

namespace TokensUsage.Web.Services;

/// <summary>api/pricing read once per page address, so the pricing notes of one page share one request.</summary>
public sealed class PricingInfo(UsageApiClient api, NavigationManager navigation)
{
    private Task<ApiResult<PricingResponse>>? shared;
    private string? sharedFor;

    public Task<ApiResult<PricingResponse>> GetAsync(CancellationToken ct)
    {
        if (shared is null || sharedFor != navigation.Uri || shared.IsFaulted || shared.IsCanceled)
        {
            sharedFor = navigation.Uri;
            shared = api.GetPricingAsync(CancellationToken.None);
        }
        return shared.WaitAsync(ct);
    }
}
