using System.Diagnostics;
using Serilog;

namespace OverlayOS.Observability;

/// <summary>
///     Provides runtime diagnostics helpers for monitoring performance and memory usage.
/// </summary>
public static class RuntimeDiagnostics
{
    /// <summary>
    ///     Gets the current memory usage information.
    /// </summary>
    public static MemoryInfo GetMemoryInfo()
    {
        // Disposing releases the process handle.
        using var process = Process.GetCurrentProcess();

        var workingSet = process.WorkingSet64;
        var privateBytes = process.PrivateMemorySize64;
        // No collection is forced, so uncollected garbage is included, unlike
        // MemoryMonitor.TakeSnapshot.
        var managedMemory = GC.GetTotalMemory(false);

        // All sizes are in MB, from bytes divided by 1,048,576.
        return new MemoryInfo(
            workingSet / 1024.0 / 1024.0,
            privateBytes / 1024.0 / 1024.0,
            managedMemory / 1024.0 / 1024.0,
            GC.CollectionCount(0),
            GC.CollectionCount(1),
            GC.CollectionCount(2)
        );
    }

    /// <summary>
    ///     Logs current memory usage statistics.
    /// </summary>
    public static void LogMemoryUsage(string context = "Current")
    {
        var info = GetMemoryInfo();

        Log.Debug("{Context} memory: Working={WorkingSetMB:F1}MB, Private={PrivateMB:F1}MB, " +
                  "Managed={ManagedMB:F1}MB, GC=[{Gen0}/{Gen1}/{Gen2}]",
            context,
            info.WorkingSetMB,
            info.PrivateBytesMB,
            info.ManagedHeapMB,
            info.Gen0Collections,
            info.Gen1Collections,
            info.Gen2Collections);
    }

    /// <summary>
    ///     Checks if memory usage exceeds a threshold and logs a warning.
    /// </summary>
    public static void CheckMemoryThreshold(double thresholdMB = 500)
    {
        var info = GetMemoryInfo();

        // This compares the working set, not the managed heap.
        if (info.WorkingSetMB > thresholdMB)
        {
            Log.Warning("High memory usage detected: {WorkingSetMB:F1}MB (threshold: {ThresholdMB}MB)",
                info.WorkingSetMB, thresholdMB);
        }
    }
}

/// <summary>
///     Represents memory consumption metrics.
/// </summary>
public record MemoryInfo(
    double WorkingSetMB,
    double PrivateBytesMB,
    double ManagedHeapMB,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections);
