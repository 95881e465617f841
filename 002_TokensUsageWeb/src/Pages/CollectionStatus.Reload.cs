using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

/// <summary>The page's own refreshes: the 5-second poll of the status and the reloads of the source and account lists.</summary>
public partial class CollectionStatus
{
    /// <summary>Refreshes the status silently; a tick that comes while the previous poll still runs is skipped.</summary>
    private async Task PollAsync()
    {
        if (polling)
        {
            return;
        }

        polling = true;
        try
        {
            await LoadAsync(silent: true);
            StateHasChanged();
        }
        finally
        {
            polling = false;
        }
    }

    /// <summary>Reads the configured sources into <see cref="sourcesResult"/>; true when they arrived.</summary>
    private async Task<bool> ReloadSourcesAsync()
    {
        sourcesResult = await Api.GetSourcesAsync(token);
        return sourcesResult.IsOk;
    }

    /// <summary>Reads the accounts into <see cref="accountsResult"/>.</summary>
    private async Task ReloadAccountsAsync()
    {
        accountsResult = await Api.GetAccountsAsync(token);
    }
}
