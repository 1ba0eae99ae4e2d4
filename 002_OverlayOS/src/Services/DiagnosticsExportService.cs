using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using OverlayOS.ErrorHandling;
using OverlayOS.Logging;
using OverlayOS.Observability;
using Serilog;

namespace OverlayOS.Services;

/// <summary>
/// Writes the logs, recent crash reports and a summary (app version, memory, health) into one zip
/// file under %LocalAppData%/OverlayOS/diagnostics that the user can send.
/// </summary>
public sealed class DiagnosticsExportService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ILogger _logger = Log.ForContext<DiagnosticsExportService>();

    /// <summary>
    /// Exports the diagnostics and returns the zip file's path.
    /// </summary>
    public async Task<string> ExportAsync(CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OverlayOS", "diagnostics");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"overlayos-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        var report = await new HealthService().CheckHealthAsync(cancellationToken);
        var crashReports = new CrashReportService().GetRecentCrashReports();

        await using (var file = File.Create(path))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            var logDirectory = LogBootstrapper.GetLogDirectory();
            if (Directory.Exists(logDirectory))
            {
                foreach (var log in Directory.GetFiles(logDirectory))
                {
                    // The logger keeps the current file open for writing, so it is read shared.
                    await using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    await using var target = zip.CreateEntry($"logs/{Path.GetFileName(log)}").Open();
                    await source.CopyToAsync(target, cancellationToken);
                }
            }

            foreach (var crash in crashReports)
            {
                await WriteEntryAsync(zip, $"crashes/crash-{crash.Timestamp:yyyyMMdd-HHmmss}-{crash.Id}.json",
                    JsonSerializer.Serialize(crash, JsonOptions));
            }

            await WriteEntryAsync(zip, "summary.txt", Summary(report, crashReports.Count));
        }

        _logger.Information("Diagnostics exported to {Path}", path);
        TelemetryEventSource.Log.DiagnosticsExported(path);
        return path;
    }

    private static string Summary(HealthReport report, int crashCount)
    {
        var memory = RuntimeDiagnostics.GetMemoryInfo();
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        var text = new StringBuilder()
            .AppendLine($"OverlayOS diagnostics, {DateTimeOffset.Now:O}")
            .AppendLine($"App version: {version}")
            .AppendLine($"OS: {Environment.OSVersion}, .NET {Environment.Version}, 64-bit process: {Environment.Is64BitProcess}")
            .AppendLine($"Memory: working set {memory.WorkingSetMB:F1} MB, private {memory.PrivateBytesMB:F1} MB, managed {memory.ManagedHeapMB:F1} MB, GC {memory.Gen0Collections}/{memory.Gen1Collections}/{memory.Gen2Collections}")
            .AppendLine($"Crash reports (last 7 days): {crashCount}")
            .AppendLine($"Health: {report.OverallStatus}");
        foreach (var result in report.Results)
        {
            text.AppendLine($"  {result.Name}: {result.Status} - {result.Message}");
        }

        return text.ToString();
    }

    private static async Task WriteEntryAsync(ZipArchive zip, string name, string content)
    {
        await using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
        await writer.WriteAsync(content);
    }
}
