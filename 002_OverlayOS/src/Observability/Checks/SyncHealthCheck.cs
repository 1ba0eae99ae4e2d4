/*
 * Runs three counts over the SyncQueue table and ranks them. Any item at five or more attempts
 * gives Unhealthy; otherwise any item last attempted more than 30 minutes ago gives Degraded;
 * otherwise the result is Healthy with the queue size. Exceptions, including cancellation, become
 * Unhealthy with the exception message.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Observability.Checks;

public sealed class SyncHealthCheck : IHealthCheck
{
    private const int MaxRetryThreshold = 5;
    private const int StuckItemAgeMinutes = 30;

    public string Name => "SyncQueue";

    public async Task<HealthCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var factory = new SqliteDbContextFactory();
            using var context = factory.Create();

            var failedItems = await context.SyncQueue
                .CountAsync(i => i.AttemptCount >= MaxRetryThreshold, cancellationToken);

            var stuckThreshold = DateTimeOffset.UtcNow.AddMinutes(-StuckItemAgeMinutes);
            // Items never attempted have a null LastAttemptUtc and are not counted as stuck,
            // however old they are.
            var stuckItems = await context.SyncQueue
                .CountAsync(i => i.LastAttemptUtc != null && i.LastAttemptUtc < stuckThreshold, cancellationToken);

            // Counts every row, failed and stuck ones included, so this is the full queue length.
            var totalPending = await context.SyncQueue.CountAsync(cancellationToken);

            sw.Stop();

            // Failures take precedence: one item at five attempts reports Unhealthy even when
            // other items are also stuck.
            if (failedItems > 0)
            {
                return HealthCheckResult.Unhealthy(Name, sw.Elapsed,
                    $"{failedItems} item(s) exceeded retry limit");
            }

            if (stuckItems > 0)
            {
                return HealthCheckResult.Degraded(Name, sw.Elapsed,
                    $"{stuckItems} item(s) stuck for >{StuckItemAgeMinutes}min");
            }

            var status = totalPending == 0
                ? "No pending items"
                : $"{totalPending} item(s) pending";

            return HealthCheckResult.Healthy(Name, sw.Elapsed, status);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return HealthCheckResult.Unhealthy(Name, sw.Elapsed, ex.Message);
        }
    }
}
