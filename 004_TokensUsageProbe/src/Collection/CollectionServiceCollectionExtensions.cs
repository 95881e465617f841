using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Storage;
using TokensUsage.Probe.Storage.Protection;

namespace TokensUsage.Probe.Collection;

/// <summary>DI registration helpers for the Probe reading path.</summary>
public static class CollectionServiceCollectionExtensions
{
    /// <summary>
    /// Registers every configured local data source. Claude Code, Pi, and Codex CLI each ride here as
    /// an <see cref="IUsageSourceAdapter"/>.
    /// </summary>
    public static IServiceCollection AddDataSources(this IServiceCollection services)
    {
        // TryAdd lets a host or test register its own environment before this call and keep it.
        services.TryAddSingleton<IClaudeEnvironment, SystemClaudeEnvironment>();
        // TryAddEnumerable keeps one registration per adapter type, so calling AddDataSources
        // twice does not collect a source twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IUsageSourceAdapter, ClaudeCodeAdapter>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IUsageSourceAdapter, PiAdapter>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IUsageSourceAdapter, CodexAdapter>());
        services.TryAddSingleton<UsageSourceAdapters>();
        services.TryAddSingleton<DataSourceChangeSignal>();
        services.TryAddSingleton<DataSourceService>();

        // Retention reads the configured sources through DataSourceService.
        services.TryAddSingleton<IHistoryRetentionSource>(static serviceProvider =>
            serviceProvider.GetRequiredService<DataSourceService>());

        services.AddHostedService<DataSourceInitializer>();
        return services;
    }

    /// <summary>
    /// Registers the local-history collector as a hosted service, together with pricing, collection
    /// options, and the ignored-error store.
    /// </summary>
    public static IServiceCollection AddClaudeHistoryCollector(this IServiceCollection services)
    {
        // The reference calculator is built eagerly at registration time; a calculator registered
        // earlier wins.
        services.TryAddSingleton(PricingCalculator.CreateWithReference());
        services.AddOptions<CollectionOptions>()
            .BindConfiguration(CollectionOptions.SectionName);

        // The ignored-error store lives next to the SQLite database file, so SqliteDatabase must
        // be registered before it is first resolved.
        services.TryAddSingleton<IgnoredErrorStore>(static serviceProvider => new IgnoredErrorStore(
            IgnoredErrorStore.PathFor(serviceProvider.GetRequiredService<SqliteDatabase>().Path),
            serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<IgnoredErrorStore>()));
        // Registered once as a singleton and exposed as the hosted service through the same
        // instance, so code that injects the collector sees the running one rather than a second
        // copy.
        services.AddSingleton<ClaudeHistoryCollector>();
        services.AddHostedService(static serviceProvider => serviceProvider.GetRequiredService<ClaudeHistoryCollector>());
        return services;
    }
}
