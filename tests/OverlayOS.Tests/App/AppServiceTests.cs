/*
 * Tests app-level services against their real storage: health checks over the database a default
 * SqliteDbContextFactory opens, the settings singleton over its JSON file in roaming application
 * data, and the diagnostics export over live log and crash files. These locations are shared
 * across tests, so the results depend on nothing else changing them at the same time.
 */
using System.IO.Compression;
using System.Text.Json;
using OverlayOS.Domain.Entities;
using OverlayOS.ErrorHandling;
using OverlayOS.Infrastructure.Data;
using OverlayOS.Logging;
using OverlayOS.Observability;
using OverlayOS.Services;
using OverlayOS.ViewModels;

namespace OverlayOS.Tests.App;

public class AppServiceTests
{
    [Fact]
    public async Task Health_check_runs_the_three_checks_and_an_exhausted_sync_item_is_unhealthy()
    {
        var factory = new SqliteDbContextFactory();
        new DataBootstrapper(factory).Initialize();
        var item = new SyncQueueItem(Guid.NewGuid(), "Update", "Tool", "clock");
        // Five MarkAttempt calls are the attempt count the test expects to make the sync-queue
        // check report Unhealthy.
        for (var i = 0; i < 5; i++)
        {
            item.MarkAttempt(DateTimeOffset.UtcNow);
        }

        using (var context = factory.Create())
        {
            // Clearing the queue first removes rows left by other tests, so this item is the only
            // row.
            context.SyncQueue.RemoveRange(context.SyncQueue);
            context.SyncQueue.Add(item);
            await context.SaveChangesAsync();
        }

        var service = new HealthService();
        var report = await service.CheckHealthAsync();

        // The checks come back in a fixed order, so index 0 below is Database and index 2 is
        // SyncQueue.
        Assert.Equal(["Database", "Configuration", "SyncQueue"], report.Results.Select(r => r.Name));
        Assert.Equal(HealthStatus.Healthy, report.Results[0].Status);
        Assert.Equal(HealthStatus.Unhealthy, report.Results[2].Status);
        // One unhealthy check is expected to make the overall status Unhealthy.
        Assert.Equal(HealthStatus.Unhealthy, service.CurrentStatus);

        using (var context = factory.Create())
        {
            // Emptying the queue again restores the shared database and shows the check recovering
            // on the next run.
            context.SyncQueue.RemoveRange(context.SyncQueue);
            await context.SaveChangesAsync();
        }

        Assert.Equal(HealthStatus.Healthy, (await service.CheckHealthAsync()).Results[2].Status);
    }

    [Fact]
    public void Settings_load_the_file_before_first_use_and_save_a_toggled_setting()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OverlayOS", "ui-settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{\"EnableSync\": false, \"MinimizeToTray\": false}");

        // Instance is shared across the process, so the values checked depend on it loading the
        // file, written just above, on first access.
        var settings = SettingsViewModel.Instance;
        Assert.False(settings.EnableSync);
        Assert.False(settings.MinimizeToTray);
        // ShowNotifications is not in the file, so true is the expected default.
        Assert.True(settings.ShowNotifications);

        // Setting the property must save at once: the file is read back with no explicit save, and
        // EnableSync must keep the value loaded from the file.
        settings.ShowNotifications = false;

        using var saved = JsonDocument.Parse(File.ReadAllText(path));
        Assert.False(saved.RootElement.GetProperty("ShowNotifications").GetBoolean());
        Assert.False(saved.RootElement.GetProperty("EnableSync").GetBoolean());
    }

    [Fact]
    public async Task Diagnostics_export_writes_logs_a_crash_report_and_the_summary_into_one_zip()
    {
        // Logging is started for real so a log file exists to export. The finally block shuts it
        // down even when an assertion fails.
        LogBootstrapper.Initialize();
        try
        {
            Serilog.Log.Information("Diagnostics test entry");
            new CrashReportService().CaptureCrashReport(AppError.Critical(new InvalidOperationException("boom"), "It broke."));

            var path = await new DiagnosticsExportService().ExportAsync();

            using var zip = ZipFile.OpenRead(path);
            var names = zip.Entries.Select(e => e.FullName).ToList();
            // Exactly one exported log file is expected, and it must contain the entry written
            // above.
            var log = Assert.Single(names, n => n.StartsWith("logs/overlayos", StringComparison.Ordinal));
            Assert.Contains(names, n => n.StartsWith("crashes/crash-", StringComparison.Ordinal));
            using var logReader = new StreamReader(zip.GetEntry(log)!.Open());
            Assert.Contains("Diagnostics test entry", await logReader.ReadToEndAsync());
            using var summary = new StreamReader(zip.GetEntry("summary.txt")!.Open());
            var text = await summary.ReadToEndAsync();
            // Only the labels are checked, since the counts and the health state depend on what
            // else has run.
            Assert.Contains("Crash reports (last 7 days): ", text);
            Assert.Contains("Health: ", text);
        }
        finally
        {
            LogBootstrapper.Shutdown();
        }
    }
}
