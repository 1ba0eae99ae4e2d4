namespace OverlayOS.Observability;

/// <summary>
/// The outcome of a health check, from best to worst.
/// </summary>
public enum HealthStatus
{
    /// <summary>Everything works.</summary>
    Healthy,

    /// <summary>Works, with a problem worth knowing.</summary>
    Degraded,

    /// <summary>Does not work.</summary>
    Unhealthy
}

/// <summary>
/// One named check of a part of the app.
/// </summary>
public interface IHealthCheck
{
    /// <summary>Gets the check's name.</summary>
    string Name { get; }

    /// <summary>Runs the check.</summary>
    Task<HealthCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Runs the app's health checks.
/// </summary>
public interface IHealthService
{
    /// <summary>Gets the last report, if any.</summary>
    HealthReport? LastReport { get; }

    /// <summary>Gets the status of the last report.</summary>
    HealthStatus CurrentStatus { get; }

    /// <summary>Runs every check.</summary>
    Task<HealthReport> CheckHealthAsync(CancellationToken cancellationToken = default);
}
