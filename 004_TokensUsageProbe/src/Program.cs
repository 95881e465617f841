/*
 * Builds and runs the probe's web host: it registers local storage, data sources, a history
 * collector, database protection, file logging and the usage API, then serves a health endpoint,
 * the usage API, a 404 for other api paths and the dashboard's static files.
 */
using TokensUsage.Contracts;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Features;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Hosting;
using TokensUsage.Probe.Storage;
using TokensUsage.Probe.Storage.Protection;

return Run(args);

static int Run(string[] args)
{
    var builder = WebApplication.CreateBuilder(ProbeHost.CreateOptions(args));
    // The dashboard's files are found from a build as well as from a publish, in any environment.
    builder.WebHost.UseStaticWebAssets();
    // Putting the contracts' source-generated JSON context first makes it the resolver tried
    // before any other.
    builder.Services.ConfigureHttpJsonOptions(options =>
        options.SerializerOptions.TypeInfoResolverChain.Insert(0, ContractsJsonContext.Default));
    builder.Services.AddLocalStorage(builder.Configuration);
    builder.Services.AddDataSources();
    builder.Services.AddClaudeHistoryCollector();
    builder.Services.AddDatabaseProtection();
    ProbeHost.AddProbeFileLogging(builder);
    builder.Services.AddProblemDetails();
    builder.Services.AddUsageApi();

    var app = builder.Build();
    app.UseExceptionHandler();
    app.UseStatusCodePages();
    app.MapStaticAssets();

    // ProbeInfo is resolved once at startup, so every health response reports the same version and
    // start time.
    var probeInfo = app.Services.GetRequiredService<ProbeInfo>();
    app.MapGet("api/health", () => TypedResults.Ok(new HealthResponse(
        "ok",
        probeInfo.Version,
        Environment.MachineName,
        probeInfo.StartedAt)));
    app.MapUsageApi();

    // Unknown api paths get a 404 here instead of falling through to the dashboard's index page.
    app.Map("api/{**rest}", () => TypedResults.NotFound());
    // The dashboard's routes (/limites, /coleta, ...) are answered by its index.
    app.MapFallbackToFile("index.html");

    return ProbeHost.Run(app);
}
