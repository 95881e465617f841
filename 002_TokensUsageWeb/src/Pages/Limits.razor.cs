/*
 * Loads the limits data through Api and builds the weekly window text for each account. Each load
 * cancels the previous request, bumps a generation counter and clears the shown result before
 * awaiting, so a late response from an older load is dropped.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

/// <summary>
/// Estimated 5-hour session blocks and 7-day windows per account, shown
/// next to the official usage windows when they have been observed.
/// </summary>
public partial class Limits : ComponentBase, IDisposable
{
    private ApiResult<LimitsResponse>? result;
    private CancellationTokenSource? cts;
    /// <summary>
    /// Incremented on each load; a response is kept only if the value captured before the await
    /// still matches.
    /// </summary>
    private int generation;
    private long? selectedAccount;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        var token = ++generation;
        result = null;
        StateHasChanged();

        var current = await Api.GetLimitsAsync(cts.Token);
        if (token != generation)
        {
            return;
        }

        result = current;
        // Clears the selection when the new result lacks that account or has no value.
        if (selectedAccount is { } id && !(result.Value?.Accounts.Any(a => a.AccountId == id) ?? false))
        {
            selectedAccount = null;
        }
    }

    private string WeekWindow(AccountLimits account)
    {
        var week = account.Week;
        if (week?.NextReset is { } next)
        {
            // Picks the text key by whether an official seven-day reset time was observed.
            var key = account.Official?.SevenDay?.ResetsAt is null
                ? "LimitsWeekWindowReset"
                : "LimitsWeekWindowStatusline";
            // Without an informed reset, the window is shown as rolling from its start.
            return week.ResetInformed
                ? L[key, Format.DateTime(week.Start), Format.DateTime(next)].Value
                : L["LimitsWeekWindowRolling", Format.DateTime(week.Start)].Value;
        }

        return L["LimitsWeekWindowRolling", Format.DateTime(week.Start)].Value;
    }

    public void Dispose()
    {
        // Cancels any in-flight request before releasing its token source.
        cts?.Cancel();
        cts?.Dispose();
    }
}
