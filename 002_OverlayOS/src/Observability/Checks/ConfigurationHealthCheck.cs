/*
 * Checks that the log and data directories exist, creating any that are missing, and that the data
 * drive has at least 100 MiB free. Problems are collected as text and give Degraded, joined by ";
 * ", and otherwise Healthy; it never reports Unhealthy and runs synchronously.
 */
using System.Diagnostics;
using OverlayOS.Logging;

namespace OverlayOS.Observability.Checks;

public sealed class ConfigurationHealthCheck : IHealthCheck
{
    public string Name => "Configuration";

    public Task<HealthCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var issues = new List<string>();

        var logDir = LogBootstrapper.GetLogDirectory();
        if (!Directory.Exists(logDir))
        {
            try { Directory.CreateDirectory(logDir); }
            catch (Exception ex) { issues.Add($"Cannot create log directory: {ex.Message}"); }
        }

        var dataDir = GetDataDirectory();
        if (!Directory.Exists(dataDir))
        {
            try { Directory.CreateDirectory(dataDir); }
            catch (Exception ex) { issues.Add($"Cannot create data directory: {ex.Message}"); }
        }

        try
        {
            // Falls back to C: when no root can be taken from the path; any failure reading the
            // drive is ignored and adds no issue.
            var drive = new DriveInfo(Path.GetPathRoot(dataDir) ?? "C:");
            if (drive.AvailableFreeSpace < 1024 * 1024 * 100)
            {
                // Example: 50 MiB free is below 104,857,600 bytes and reports "Low disk space:
                // 50MB free".
                issues.Add($"Low disk space: {drive.AvailableFreeSpace / (1024 * 1024)}MB free");
            }
        }
        catch { }

        sw.Stop();

        if (issues.Count > 0)
        {
            return Task.FromResult(HealthCheckResult.Degraded(Name, sw.Elapsed, string.Join("; ", issues)));
        }

        return Task.FromResult(HealthCheckResult.Healthy(Name, sw.Elapsed, "All directories accessible"));
    }

    private static string GetDataDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OverlayOS", "data");
    }
}
