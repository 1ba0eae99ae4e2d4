/*
 * Immutable outcome of one health check, built through the three factories so each result gets a
 * name, duration and status; only Healthy allows a null message.
 */
namespace OverlayOS.Observability;

public sealed class HealthCheckResult
{
    public required string Name { get; init; }
    public required HealthStatus Status { get; init; }
    public string? Message { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Set when the object is built, which in the checks comes after their stopwatch has stopped.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    public static HealthCheckResult Healthy(string name, TimeSpan duration, string? message = null)
        => new() { Name = name, Status = HealthStatus.Healthy, Duration = duration, Message = message };

    public static HealthCheckResult Degraded(string name, TimeSpan duration, string message)
        => new() { Name = name, Status = HealthStatus.Degraded, Duration = duration, Message = message };

    public static HealthCheckResult Unhealthy(string name, TimeSpan duration, string message)
        => new() { Name = name, Status = HealthStatus.Unhealthy, Duration = duration, Message = message };
}
