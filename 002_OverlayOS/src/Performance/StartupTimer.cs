/*
 * Measures application startup as one total stopwatch, divided into named phases with checkpoints
 * recorded inside them. At most one phase is open at a time: BeginPhase, EndPhase and Complete
 * each close the open phase first and log its duration. Complete stops the total clock and returns
 * a copy of the checkpoints. When startup took more than 2000 ms, it also warns and emits a
 * telemetry event. The class takes no locks on its checkpoint list or phase fields.
 */
using System.Diagnostics;
using OverlayOS.Logging;
using Serilog;

namespace OverlayOS.Performance;

/// <summary>
///     Tracks application startup performance by recording checkpoints
///     and generating timing reports.
/// </summary>
public sealed class StartupTimer
{
    private static readonly Lazy<StartupTimer> LazyInstance = new(() => new StartupTimer());
    public static StartupTimer Instance => LazyInstance.Value;

    /// <summary>
    /// Started in the private constructor, so the total is measured from the first read of
    /// Instance, not from process start.
    /// </summary>
    private readonly Stopwatch _totalStopwatch;
    private readonly List<StartupCheckpoint> _checkpoints;
    private readonly ILogger _logger;
    private Stopwatch? _currentPhaseStopwatch;
    private string? _currentPhase;

    private StartupTimer()
    {
        _totalStopwatch = Stopwatch.StartNew();
        _checkpoints = new List<StartupCheckpoint>();
        _logger = Log.ForContext<StartupTimer>();
    }

    /// <summary>
    ///     Begins a named phase of startup. Completes any existing phase first.
    /// </summary>
    public void BeginPhase(string phaseName)
    {
        // Closing any previous phase here lets callers chain BeginPhase calls without calling
        // EndPhase between them.
        CompleteCurrentPhase();
        _currentPhase = phaseName;
        _currentPhaseStopwatch = Stopwatch.StartNew();

        _logger.Debug("Startup phase '{Phase}' started at {ElapsedMs}ms",
            phaseName, _totalStopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    ///     Records a checkpoint within the current phase.
    /// </summary>
    public void Checkpoint(string name)
    {
        // A checkpoint taken outside any phase is recorded under "Unknown" with a zero phase time.
        var checkpoint = new StartupCheckpoint
        {
            Name = name,
            Phase = _currentPhase ?? "Unknown",
            ElapsedSinceStart = _totalStopwatch.Elapsed,
            ElapsedSincePhaseStart = _currentPhaseStopwatch?.Elapsed ?? TimeSpan.Zero
        };

        // Checkpoints added after Complete are still stored but are absent from the report already
        // returned, since that report holds a copy.
        _checkpoints.Add(checkpoint);

        _logger.Debug("Checkpoint '{Checkpoint}' at {ElapsedMs}ms (phase: {PhaseElapsedMs}ms)",
            name,
            (long)checkpoint.ElapsedSinceStart.TotalMilliseconds,
            (long)checkpoint.ElapsedSincePhaseStart.TotalMilliseconds);
    }

    /// <summary>
    ///     Completes the current phase and stops its timer.
    /// </summary>
    public void EndPhase()
    {
        CompleteCurrentPhase();
    }

    /// <summary>
    ///     Completes the startup lifecycle and generates the final report.
    /// </summary>
    public StartupReport Complete()
    {
        CompleteCurrentPhase();
        // Once stopped, the total no longer advances, so a second Complete reports the same
        // duration and logs it again.
        _totalStopwatch.Stop();

        var report = new StartupReport
        {
            TotalDuration = _totalStopwatch.Elapsed,
            Checkpoints = _checkpoints.ToList()
        };

        _logger.Information(
            "Application startup completed in {TotalMs}ms ({TotalSeconds:F2}s)",
            report.TotalDuration.TotalMilliseconds,
            report.TotalDuration.TotalSeconds);

        // For example, a 2350 ms total exceeds 2000 ms, so a warning is logged and a SlowOperation
        // event carries 2350.
        if (report.TotalDuration.TotalMilliseconds > 2000)
        {
            _logger.Warning("Startup exceeded target time of 2000ms");
            TelemetryEventSource.Log.SlowOperation(
                "Startup",
                (long)report.TotalDuration.TotalMilliseconds);
        }

        return report;
    }

    private void CompleteCurrentPhase()
    {
        // The two fields are set and cleared together, so this is false only when no phase is
        // open. Both fields are reset in either case.
        if (_currentPhaseStopwatch is not null && _currentPhase is not null)
        {
            _currentPhaseStopwatch.Stop();
            _logger.Debug("Startup phase '{Phase}' completed in {ElapsedMs}ms",
                _currentPhase, _currentPhaseStopwatch.ElapsedMilliseconds);
        }

        _currentPhase = null;
        _currentPhaseStopwatch = null;
    }
}

/// <summary>
///     Represents a checkpoint recorded during startup.
/// </summary>
public sealed class StartupCheckpoint
{
    public required string Name { get; init; }
    public required string Phase { get; init; }
    public required TimeSpan ElapsedSinceStart { get; init; }
    public required TimeSpan ElapsedSincePhaseStart { get; init; }
}

/// <summary>
///     Report containing all startup timing information.
/// </summary>
public sealed class StartupReport
{
    public required TimeSpan TotalDuration { get; init; }
    public required IReadOnlyList<StartupCheckpoint> Checkpoints { get; init; }
}
