namespace OverlayOS.Infrastructure.Resilience;

/// <summary>
/// Represents the state of a circuit breaker.
/// </summary>
public enum CircuitState
{
    /// <summary>
    /// Normal operation. Requests are processed.
    /// </summary>
    Closed,

    /// <summary>
    /// Circuit is open due to failures. Requests are rejected immediately.
    /// </summary>
    Open,

    /// <summary>
    /// Testing if service has recovered. Limited test requests allowed.
    /// </summary>
    HalfOpen
}
