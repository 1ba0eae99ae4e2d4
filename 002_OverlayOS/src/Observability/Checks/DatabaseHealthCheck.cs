/*
 * Opens a fresh SQLite context and reports Unhealthy if it cannot connect, Degraded if migrations
 * are pending, and Healthy otherwise, timing the check. Any exception, including cancellation
 * through the token, becomes an Unhealthy result carrying the exception message.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Observability.Checks;

public sealed class DatabaseHealthCheck : IHealthCheck
{
    public string Name => "Database";

    public async Task<HealthCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var factory = new SqliteDbContextFactory();
            using var context = factory.Create();

            if (!await context.Database.CanConnectAsync(cancellationToken))
            {
                sw.Stop();
                return HealthCheckResult.Unhealthy(Name, sw.Elapsed, "Cannot connect to database");
            }

            var pendingMigrations = await context.Database.GetPendingMigrationsAsync(cancellationToken);
            var pendingList = pendingMigrations.ToList();

            sw.Stop();

            if (pendingList.Count > 0)
            {
                // Three unapplied migrations give "3 pending migration(s)": the database can be
                // reached, but its schema has migrations still to apply.
                return HealthCheckResult.Degraded(Name, sw.Elapsed, $"{pendingList.Count} pending migration(s)");
            }

            return HealthCheckResult.Healthy(Name, sw.Elapsed, "Connected, no pending migrations");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return HealthCheckResult.Unhealthy(Name, sw.Elapsed, ex.Message);
        }
    }
}
