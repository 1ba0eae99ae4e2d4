/*
 * Detects UI-thread stalls with two timers. A dispatcher timer stamps a heartbeat time every 100
 * ms whenever the dispatcher gets to run it. A thread-pool timer checks every 500 ms how long ago
 * that stamp was. A gap above 200 ms counts as a freeze and is logged with its length and sent as
 * a telemetry event. The heartbeat timer runs on the dispatcher of the thread that creates the
 * object, and nothing is measured until Start is called.
 */
using System.Windows.Threading;
using OverlayOS.Logging;
using Serilog;

namespace OverlayOS.Performance;

/// <summary>
///     Monitors UI responsiveness by tracking heartbeat timestamps.
///     Detects UI freezes when heartbeats stop arriving within expected intervals.
/// </summary>
public sealed class UiResponsivenessMonitor : IDisposable
{
    private const int HeartbeatIntervalMs = 100;
    private const int WatchdogIntervalMs = 500;
    /// <summary>
    /// Twice the heartbeat interval, so one late tick is tolerated. Each watchdog tick during a
    /// stall counts another freeze, so a 1.2 s stall is counted about twice.
    /// </summary>
    private const int FreezeThresholdMs = 200;

    private readonly DispatcherTimer _heartbeatTimer;
    private readonly System.Timers.Timer _watchdogTimer;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private DateTimeOffset _lastHeartbeat;
    private int _frozenCount;
    private bool _disposed;

    public UiResponsivenessMonitor()
    {
        _logger = Log.ForContext<UiResponsivenessMonitor>();
        _lastHeartbeat = DateTimeOffset.UtcNow;

        // Send is the highest dispatcher priority, so heartbeats are not held back by queued
        // lower-priority work, and a gap means the dispatcher itself was blocked.
        _heartbeatTimer = new DispatcherTimer(DispatcherPriority.Send)
        {
            Interval = TimeSpan.FromMilliseconds(HeartbeatIntervalMs)
        };
        _heartbeatTimer.Tick += OnHeartbeat;

        _watchdogTimer = new System.Timers.Timer(WatchdogIntervalMs)
        {
            AutoReset = true
        };
        _watchdogTimer.Elapsed += OnWatchdogCheck;
    }

    /// <summary>
    ///     Starts monitoring UI responsiveness.
    /// </summary>
    public void Start()
    {
        // Resetting the stamp keeps time spent before Start from being reported as a freeze by the
        // first watchdog tick.
        _lastHeartbeat = DateTimeOffset.UtcNow;
        _heartbeatTimer.Start();
        _watchdogTimer.Start();
        _logger.Debug("UI responsiveness monitoring started");
    }

    /// <summary>
    ///     Stops monitoring.
    /// </summary>
    public void Stop()
    {
        _heartbeatTimer.Stop();
        _watchdogTimer.Stop();
        _logger.Debug("UI responsiveness monitoring stopped (detected {FrozenCount} freezes)", _frozenCount);
    }

    /// <summary>
    ///     Gets the number of UI freezes detected.
    /// </summary>
    public int FrozenCount => _frozenCount;

    private void OnHeartbeat(object? sender, EventArgs e)
    {
        // DateTimeOffset is a multi-word struct, so the lock keeps the pool-thread reader from
        // seeing a half-written value.
        lock (_lock)
        {
            _lastHeartbeat = DateTimeOffset.UtcNow;
        }
    }

    private void OnWatchdogCheck(object? sender, System.Timers.ElapsedEventArgs e)
    {
        DateTimeOffset lastBeat;
        lock (_lock)
        {
            lastBeat = _lastHeartbeat;
        }

        var elapsed = DateTimeOffset.UtcNow - lastBeat;
        if (elapsed.TotalMilliseconds > FreezeThresholdMs)
        {
            // Elapsed handlers can overlap on pool threads, so each logs the count its own
            // increment returned.
            var frozenCount = Interlocked.Increment(ref _frozenCount);
            _logger.Warning(
                "UI thread frozen for {ElapsedMs}ms (freeze #{Count})",
                (int)elapsed.TotalMilliseconds,
                frozenCount);

            TelemetryEventSource.Log.SlowOperation(
                "UIFreeze",
                (long)elapsed.TotalMilliseconds);
        }
    }

    public void Dispose()
    {
        // DispatcherTimer is not IDisposable, so stopping it and removing the Tick handler is how
        // it is released.
        if (_disposed) return;
        _disposed = true;
        Stop();
        _heartbeatTimer.Tick -= OnHeartbeat;
        _watchdogTimer.Elapsed -= OnWatchdogCheck;
        _watchdogTimer.Dispose();
    }
}
