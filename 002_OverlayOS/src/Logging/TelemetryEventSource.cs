/*
 * Publishes app events through an EventSource named OverlayOS-Telemetry, which ETW or
 * EventListener consumers can subscribe to by that name. All callers share the single Log
 * instance, since the constructor is private. Ids are grouped by area: 1–3 lifecycle, the 10s
 * sync, the 20s tools, the 30s health, the 40s user actions, the 50s operations and 60
 * diagnostics.
 */
using System.Diagnostics.Tracing;

namespace OverlayOS.Logging;

[EventSource(Name = "OverlayOS-Telemetry")]
public sealed class TelemetryEventSource : EventSource
{
    public static readonly TelemetryEventSource Log = new();

    private TelemetryEventSource() { }

    /// <summary>
    /// Each Event attribute id must equal the id that its method passes to WriteEvent, and the
    /// method's arguments fill the {0} and {1} slots of Message in order.
    /// </summary>
    [Event(1, Level = EventLevel.Informational, Message = "App started, version {0}")]
    public void AppStarted(string version = "") => WriteEvent(1, version ?? string.Empty);

    /// <summary>
    /// Null strings are replaced by empty strings throughout, so each event carries a string
    /// payload in every slot.
    /// </summary>
    [Event(2, Level = EventLevel.Error, Message = "Unhandled exception: {0}")]
    public void UnhandledException(string message) => WriteEvent(2, message ?? string.Empty);

    [Event(3, Level = EventLevel.Informational, Message = "App shutting down")]
    public void AppShutdown() => WriteEvent(3);

    [Event(10, Level = EventLevel.Informational, Message = "Sync cycle: {0}")]
    public void SyncCycle(string status) => WriteEvent(10, status ?? string.Empty);

    [Event(11, Level = EventLevel.Warning, Message = "Sync failed: {0}")]
    public void SyncFailed(string error) => WriteEvent(11, error ?? string.Empty);

    /// <summary>
    /// The int goes straight to WriteEvent's integer overload, so no null handling is needed.
    /// </summary>
    [Event(12, Level = EventLevel.Informational, Message = "Sync queue: {0} items pending")]
    public void SyncQueueStatus(int pendingCount) => WriteEvent(12, pendingCount);

    [Event(20, Level = EventLevel.Informational, Message = "Tool created: {0} (type: {1})")]
    public void ToolCreated(string toolId, string toolType) => WriteEvent(20, toolId ?? string.Empty, toolType ?? string.Empty);

    [Event(21, Level = EventLevel.Informational, Message = "Tool closed: {0}")]
    public void ToolClosed(string toolId) => WriteEvent(21, toolId ?? string.Empty);

    [Event(22, Level = EventLevel.Error, Message = "Tool error: {0} - {1}")]
    public void ToolError(string toolId, string error) => WriteEvent(22, toolId ?? string.Empty, error ?? string.Empty);

    [Event(30, Level = EventLevel.Informational, Message = "Health check completed: {0}")]
    public void HealthCheckCompleted(string status) => WriteEvent(30, status ?? string.Empty);

    [Event(31, Level = EventLevel.Warning, Message = "Health degraded: {0}")]
    public void HealthDegraded(string component) => WriteEvent(31, component ?? string.Empty);

    [Event(32, Level = EventLevel.Error, Message = "Health unhealthy: {0}")]
    public void HealthUnhealthy(string component) => WriteEvent(32, component ?? string.Empty);

    [Event(40, Level = EventLevel.Informational, Message = "User action: {0}")]
    public void UserAction(string action) => WriteEvent(40, action ?? string.Empty);

    [Event(41, Level = EventLevel.Informational, Message = "Navigation: {0}")]
    public void Navigation(string destination) => WriteEvent(41, destination ?? string.Empty);

    [Event(42, Level = EventLevel.Informational, Message = "Settings changed: {0}")]
    public void SettingsChanged(string setting) => WriteEvent(42, setting ?? string.Empty);

    /// <summary>
    /// OperationLogger.Complete raises this for every successful operation, and raises
    /// SlowOperation (51) as well when the duration exceeds 500 ms.
    /// </summary>
    [Event(50, Level = EventLevel.Informational, Message = "Operation {0} completed in {1}ms")]
    public void OperationCompleted(string operation, long durationMs) => WriteEvent(50, operation ?? string.Empty, durationMs);

    [Event(51, Level = EventLevel.Warning, Message = "Slow operation {0}: {1}ms")]
    public void SlowOperation(string operation, long durationMs) => WriteEvent(51, operation ?? string.Empty, durationMs);

    [Event(60, Level = EventLevel.Informational, Message = "Diagnostics exported to {0}")]
    public void DiagnosticsExported(string path) => WriteEvent(60, path ?? string.Empty);
}
