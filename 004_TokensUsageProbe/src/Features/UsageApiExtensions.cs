using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Routing;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Features.Accounts;
using TokensUsage.Probe.Features.Breakdown;
using TokensUsage.Probe.Features.Budgets;
using TokensUsage.Probe.Features.Collection;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Features.Export;
using TokensUsage.Probe.Features.Limits;
using TokensUsage.Probe.Features.Pricing;
using TokensUsage.Probe.Features.Providers;
using TokensUsage.Probe.Features.Requests;
using TokensUsage.Probe.Features.Sessions;
using TokensUsage.Probe.Features.Sources;
using TokensUsage.Probe.Features.Statusline;
using TokensUsage.Probe.Features.Summary;

namespace TokensUsage.Probe.Features;

/// <summary>
/// Wiring for the usage API (ADR 0019) - each feature exposes a service +
/// endpoint pair, and this is where the aggregate is assembled.
///
/// <para>
/// - <b>The contract is JSON, not text.</b> The dashboard (a native webview -
/// docs/02-architecture.md, "Beyond local") consumes these endpoints; the totals
/// travel as fixed-point decimal strings so they cannot lose a cent in transit.
/// </para>
/// <para>
/// - <b>Read from the collected SQLite.</b> Collecting and storing is the write side;
/// exposing the stored usage is the read side.
/// </para>
/// </summary>
public static class UsageApiExtensions
{
    /// <summary>
    /// Registers the usage API. Requires the storage services:
    /// <c>AddOptions&lt;StorageOptions&gt;().BindConfiguration(...)</c> and
    /// <code>builder.Services.AddSingleton(TimeProvider.System)</code>.
    /// </summary>
    public static IServiceCollection AddUsageApi(this IServiceCollection services)
    {
        // Every service is a singleton, so each one must tolerate concurrent requests and must not
        // capture a per-request dependency.
        services.AddSingleton<ProbeInfo>();
        // Pricing and reference prices come from the built-in default tables; registering another
        // instance here replaces them for every feature.
        services.AddSingleton(PricingTable.Default);
        services.AddSingleton(ReferencePrices.Default);
        // PricingCalculator is registered after the tables it is constructed from; the container
        // resolves them lazily, so this order is for reading only.
        services.AddSingleton<PricingCalculator>();
        services.AddSingleton<PeriodResolver>();
        services.AddSingleton<DataSourceResolver>();
        // The query services read the stored SQLite data and therefore rely on the storage options
        // and TimeProvider that the caller must register beforehand, as the summary requires.
        services.AddSingleton<UsageQueries>();
        services.AddSingleton<ExportQueries>();
        services.AddSingleton<RequestMapper>();
        services.AddSingleton<ExpensiveScanner>();
        services.AddSingleton<BreakdownService>();
        services.AddSingleton<BudgetService>();
        services.AddSingleton<LimitsQueries>();
        services.AddSingleton<LimitsService>();
        services.AddSingleton<StatuslineService>();
        services.AddSingleton<StatuslineSetup>();
        return services;
    }

    /// <summary>
    /// Exposes the API over HTTP (ADR 0020).
    /// </summary>
    public static IEndpointRouteBuilder MapUsageApi(this IEndpointRouteBuilder app)
    {
        // Each feature maps its own routes; two features that declare the same route and method
        // will conflict, so adding a feature here means checking its paths against the others.
        SummaryEndpoints.Map(app);
        BreakdownEndpoints.Map(app);
        SessionEndpoints.Map(app);
        ExpensiveRequestEndpoints.Map(app);
        BudgetEndpoints.Map(app);
        CollectionEndpoints.Map(app);
        SourceEndpoints.Map(app);
        AccountEndpoints.Map(app);
        PricingEndpoints.Map(app);
        ProviderEndpoints.Map(app);
        ExportEndpoints.Map(app);
        LimitsEndpoints.Map(app);
        StatuslineEndpoints.Map(app);
        return app;
    }
}
