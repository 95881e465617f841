using Microsoft.Extensions.Hosting;

namespace TokensUsage.Probe.Collection;

// Startup initialization of data sources (ADR-013): legacy binding + detection, once, at
// host start.
public sealed class DataSourceInitializer : IHostedService
{
    private readonly DataSourceService _service;

    public DataSourceInitializer(DataSourceService service)
    {
        _service = service;
    }

    /// <summary>
    /// Host startup waits for binding and detection to finish before later hosted services start.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => _service.InitializeAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
