/*
 * Holds one health run's results and derives the overall status by worst case: any Unhealthy wins,
 * then any Degraded, otherwise Healthy, including when there are no results.
 */
namespace OverlayOS.Observability;

public sealed class HealthReport
{
    public required IReadOnlyList<HealthCheckResult> Results { get; init; }
    public required TimeSpan TotalDuration { get; init; }
    public required DateTimeOffset Timestamp { get; init; }

    public HealthStatus OverallStatus => Results.Any(r => r.Status == HealthStatus.Unhealthy)
        ? HealthStatus.Unhealthy
        : Results.Any(r => r.Status == HealthStatus.Degraded)
            ? HealthStatus.Degraded
            : HealthStatus.Healthy;
}
