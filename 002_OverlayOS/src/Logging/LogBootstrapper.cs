/*
 * Configures the global Serilog logger at startup. It writes to a daily rolling file under local
 * app data and, when the connection-string environment variable is set, also to Application
 * Insights. Initialize must run before anything logs through Log, and Shutdown closes the logger
 * and flushes the telemetry client that Initialize created.
 */
using System.Globalization;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace OverlayOS.Logging;

public static class LogBootstrapper
{
    private static Microsoft.ApplicationInsights.TelemetryClient? _telemetryClient;

    public static void Initialize()
    {
        var logDir = GetLogDirectory();
        Directory.CreateDirectory(logDir);

        var logFilePath = Path.Combine(logDir, "overlayos.log");

        // Sources under Microsoft log only Warning and above; each file is capped at 1 GiB, seven
        // files are kept, and shared lets other processes write the same file.
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("App", "OverlayOS")
            .WriteTo.File(
                path: logFilePath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 7,
                shared: true,
                formatProvider: CultureInfo.InvariantCulture,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

        var connectionString = Environment.GetEnvironmentVariable("APPINSIGHTS_CONNECTIONSTRING");
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            _telemetryClient = new Microsoft.ApplicationInsights.TelemetryClient(
                new Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration { ConnectionString = connectionString });
            loggerConfig.WriteTo.ApplicationInsights(_telemetryClient, Serilog.TelemetryConverter.Traces);
        }

        Log.Logger = loggerConfig.CreateLogger();
    }

    public static void Flush()
    {
        _telemetryClient?.Flush();
    }

    public static void Shutdown()
    {
        // The Serilog logger is closed before the telemetry client is flushed, so events still
        // held by the logger's sinks are handed on first.
        Log.CloseAndFlush();
        _telemetryClient?.Flush();
    }

    public static string GetLogDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OverlayOS",
            "logs");
    }
}
