/*
 * Keeps a process-wide, lock-guarded list of labelled memory snapshots and compares them to flag
 * managed-heap growth. TakeSnapshot forces full garbage collections before measuring, so the
 * managed figure reflects live objects, and then appends the snapshot. Compare works on any two
 * snapshots and warns above 50 MB of growth. CheckForLeaks looks only at the first and last stored
 * snapshots against a caller threshold and also reports through the telemetry event source. A leak
 * check does nothing until at least two snapshots exist, and ClearSnapshots resets that baseline.
 */
using System.Diagnostics;
using OverlayOS.Logging;
using Serilog;

namespace OverlayOS.Performance;

/// <summary>
///     Monitors memory usage and detects potential memory leaks.
///     Records memory snapshots at key points and compares them.
/// </summary>
public sealed class MemoryMonitor
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so concurrent first reads of Instance
    /// still build a single monitor.
    /// </summary>
    private static readonly Lazy<MemoryMonitor> LazyInstance = new(() => new MemoryMonitor());
    public static MemoryMonitor Instance => LazyInstance.Value;

    private readonly ILogger _logger;
    private readonly List<MemorySnapshot> _snapshots;
    /// <summary>
    /// Guards every read and write of _snapshots; readers copy the list under the lock and then
    /// work on the copy outside it.
    /// </summary>
    private readonly object _lock = new();

    private MemoryMonitor()
    {
        _logger = Log.ForContext<MemoryMonitor>();
        _snapshots = new List<MemorySnapshot>();
    }

    /// <summary>
    ///     Records a memory snapshot at the current point in time.
    /// </summary>
    /// <param name="label">A descriptive label for this snapshot (e.g., "AfterStartup", "DuringScan").</param>
    /// <returns>The recorded memory snapshot.</returns>
    public MemorySnapshot TakeSnapshot(string label)
    {
        // Ensure garbage collection is up to date
        GC.Collect();
        // Collect, wait for finalizers, then collect again, so objects released by finalizers are
        // reclaimed by the second pass. The calling thread blocks for all of this.
        GC.WaitForPendingFinalizers();
        GC.Collect();

        // GC collection counts are cumulative since process start, so they only carry meaning as
        // differences between snapshots, as Compare computes.
        var snapshot = new MemorySnapshot
        {
            Label = label,
            Timestamp = DateTimeOffset.UtcNow,
            TotalMemoryBytes = GC.GetTotalMemory(forceFullCollection: false),
            Gen0Collections = GC.CollectionCount(0),
            Gen1Collections = GC.CollectionCount(1),
            Gen2Collections = GC.CollectionCount(2),
            WorkingSetBytes = Process.GetCurrentProcess().WorkingSet64,
            PrivateMemoryBytes = Process.GetCurrentProcess().PrivateMemorySize64
        };

        // Only the append is locked and measurement happens before it, so two concurrent callers
        // may append in either order.
        lock (_lock)
        {
            _snapshots.Add(snapshot);
        }

        _logger.Debug(
            "Memory snapshot '{Label}': Managed={ManagedMB:F1}MB, Working={WorkingMB:F1}MB, Private={PrivateMB:F1}MB, GC=[{Gen0}/{Gen1}/{Gen2}]",
            label,
            snapshot.TotalMemoryBytes / (1024.0 * 1024.0),
            snapshot.WorkingSetBytes / (1024.0 * 1024.0),
            snapshot.PrivateMemoryBytes / (1024.0 * 1024.0),
            snapshot.Gen0Collections,
            snapshot.Gen1Collections,
            snapshot.Gen2Collections);

        return snapshot;
    }

    /// <summary>
    ///     Compares two snapshots and logs the difference.
    /// </summary>
    public MemoryComparison Compare(MemorySnapshot before, MemorySnapshot after)
    {
        // Growth values are after minus before and are negative when memory shrank; passing the
        // snapshots in reverse order flips the signs.
        var comparison = new MemoryComparison
        {
            Before = before,
            After = after,
            ManagedMemoryGrowth = after.TotalMemoryBytes - before.TotalMemoryBytes,
            WorkingSetGrowth = after.WorkingSetBytes - before.WorkingSetBytes,
            Gen0CollectionsDelta = after.Gen0Collections - before.Gen0Collections,
            Gen1CollectionsDelta = after.Gen1Collections - before.Gen1Collections,
            Gen2CollectionsDelta = after.Gen2Collections - before.Gen2Collections
        };

        // 50 * 1024 * 1024 is 52,428,800 bytes. For example, 120 MB before and 175 MB after gives
        // 55 MB of growth and a warning.
        if (comparison.ManagedMemoryGrowth > 50 * 1024 * 1024) // 50MB threshold
        {
            _logger.Warning(
                "Significant memory growth detected between '{Before}' and '{After}': {GrowthMB:F1}MB",
                before.Label,
                after.Label,
                comparison.ManagedMemoryGrowth / (1024.0 * 1024.0));
        }

        return comparison;
    }

    /// <summary>
    ///     Analyzes snapshots for potential memory leaks (consistent growth).
    /// </summary>
    public void CheckForLeaks(double thresholdMB = 100.0)
    {
        List<MemorySnapshot> snapshotsCopy;
        lock (_lock)
        {
            snapshotsCopy = _snapshots.ToList();
        }

        // With zero or one snapshot there is no span to measure, so nothing is logged.
        if (snapshotsCopy.Count < 2) return;

        var first = snapshotsCopy[0];
        var last = snapshotsCopy[^1];
        // Only the two endpoints count, so growth that rises and falls back between them goes
        // unseen. For example, a first snapshot of 80 MB and a last of 200 MB gives 120 MB, which
        // is above the default 100 MB.
        var totalGrowthMB = (last.TotalMemoryBytes - first.TotalMemoryBytes) / (1024.0 * 1024.0);

        if (totalGrowthMB > thresholdMB)
        {
            _logger.Warning(
                "Potential memory leak detected: {GrowthMB:F1}MB growth from '{First}' to '{Last}'",
                totalGrowthMB, first.Label, last.Label);

            // The numeric argument is the growth in KB, so 120 MB becomes 122880. The event name
            // carries the MB value rounded to a whole number.
            TelemetryEventSource.Log.SlowOperation($"MemoryGrowth:{totalGrowthMB:F0}MB", (long)(totalGrowthMB * 1024));
        }
    }

    /// <summary>
    ///     Gets all recorded snapshots.
    /// </summary>
    public IReadOnlyList<MemorySnapshot> GetSnapshots()
    {
        lock (_lock)
        {
            // Returns a copy so callers can enumerate it while other threads add snapshots.
            return _snapshots.ToList();
        }
    }

    /// <summary>
    ///     Clears all recorded snapshots.
    /// </summary>
    public void ClearSnapshots()
    {
        lock (_lock)
        {
            _snapshots.Clear();
        }
    }
}

/// <summary>
///     Represents a memory measurement at a point in time.
/// </summary>
public sealed class MemorySnapshot
{
    public required string Label { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public required long TotalMemoryBytes { get; init; }
    public required long WorkingSetBytes { get; init; }
    public required long PrivateMemoryBytes { get; init; }
    public required int Gen0Collections { get; init; }
    public required int Gen1Collections { get; init; }
    public required int Gen2Collections { get; init; }
}

/// <summary>
///     Comparison of two memory snapshots.
/// </summary>
public sealed class MemoryComparison
{
    public required MemorySnapshot Before { get; init; }
    public required MemorySnapshot After { get; init; }
    public required long ManagedMemoryGrowth { get; init; }
    public required long WorkingSetGrowth { get; init; }
    public required int Gen0CollectionsDelta { get; init; }
    public required int Gen1CollectionsDelta { get; init; }
    public required int Gen2CollectionsDelta { get; init; }
}
