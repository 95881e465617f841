using TokensUsage.Contracts;

namespace TokensUsage.Web.Services;

/// <summary>
/// The sidebar's selection (data source, tool, provider) and the lists it chooses from, shared by
/// every page; the API client adds the selection to the data calls.
/// </summary>
public sealed class DataSourceState(HttpClient http)
{
    private Task? loading;

    /// <summary>Raised when the sources were read or the selection changed.</summary>
    public event Action? Changed;

    /// <summary>Raised when the provider list was read.</summary>
    public event Action? ProvidersChanged;

    /// <summary>A load of the sources has finished, with or without success.</summary>
    public bool Attempted { get; private set; }

    /// <summary>The sources were read.</summary>
    public bool Loaded { get; private set; }

    public IReadOnlyList<DataSourceItem> Sources { get; private set; } = [];

    public IReadOnlyList<ProviderItem> Providers { get; private set; } = [];

    /// <summary>The selected data source id, or null for all of them.</summary>
    public long? Current { get; private set; }

    public string? CurrentTool { get; private set; }

    public string? CurrentProvider { get; private set; }

    /// <summary>Changes with the selection, so a page keyed on it is built again.</summary>
    public string FilterKey => $"{Current}|{CurrentTool}|{CurrentProvider}";

    /// <summary>Reads api/sources and api/providers once; a failed read is tried again on the next call.</summary>
    public Task EnsureLoadedAsync() => loading ??= LoadAsync();

    private async Task LoadAsync()
    {
        var sources = await UsageApiClient.SendAsync(http, HttpMethod.Get, ApiRoutes.Sources, null,
            ContractsJsonContext.Default.DataSourceListResponse, default);
        if (sources.IsOk)
        {
            Sources = sources.Value.Items;
            Loaded = true;
        }
        else
        {
            loading = null;
        }
        Attempted = true;
        Changed?.Invoke();

        var providers = await UsageApiClient.SendAsync(http, HttpMethod.Get, ApiRoutes.Providers, null,
            ContractsJsonContext.Default.ProviderListResponse, default);
        if (providers.IsOk)
        {
            Providers = providers.Value.Items;
            ProvidersChanged?.Invoke();
        }
    }

    public void Select(long? dataSourceId) => Set(() => Current = dataSourceId);

    public void SelectTool(string? tool) => Set(() => CurrentTool = tool);

    public void SelectProvider(string? provider) => Set(() => CurrentProvider = provider);

    private void Set(Action change)
    {
        var before = FilterKey;
        change();
        if (before != FilterKey)
            Changed?.Invoke();
    }
}
