using OverlayOS.Observability;
using OverlayOS.Observability.Checks;

namespace OverlayOS.Observability;

/// <summary>
///     Provides health check operations for the application.
///     Conforms to the cross-cutting health management contract.
/// </summary>
public sealed class HealthService : IHealthService
{
    /// <summary>
    /// The set of checks is fixed at construction.
    /// </summary>
    private readonly HealthCheckRunner _runner = new(new IHealthCheck[]
    {
        new DatabaseHealthCheck(),
        new ConfigurationHealthCheck(),
        new SyncHealthCheck()
    });

    public HealthReport? LastReport { get; private set; }

    /// <summary>
    /// Until the first check finishes, the status reads Healthy.
    /// </summary>
    public HealthStatus CurrentStatus => LastReport?.OverallStatus ?? HealthStatus.Healthy;

    public async Task<HealthReport> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The report is replaced only when a run completes; with overlapping calls the last to
        // finish wins.
        LastReport = await _runner.RunAllAsync(cancellationToken);
        return LastReport;
    }
}
