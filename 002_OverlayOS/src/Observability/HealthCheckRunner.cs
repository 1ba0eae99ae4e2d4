/*
 * Runs every supplied health check concurrently and gathers the results into a HealthReport with
 * the total wall-clock time and a UTC timestamp. Each check is wrapped so that a thrown exception
 * becomes an Unhealthy result instead of failing the whole run. Degraded or Unhealthy results and
 * exceptions are logged per check, and one summary line with the healthy count is logged after all
 * checks finish.
 */
using System.Diagnostics;
using Serilog;

namespace OverlayOS.Observability;

/// <summary>
///     Runs all registered health checks with structured logging.
/// </summary>
public sealed class HealthCheckRunner
{
    private readonly IReadOnlyList<IHealthCheck> _checks;
    private readonly ILogger _logger;

    public HealthCheckRunner(IEnumerable<IHealthCheck> checks)
    {
        // The sequence is copied into a list once here, so every run iterates the same checks even
        // if the caller passed a lazy enumerable.
        _checks = checks.ToList();
        _logger = Log.ForContext<HealthCheckRunner>();
    }

    public async Task<HealthReport> RunAllAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // Task.WhenAll returns results in the same order as _checks, and TotalDuration is roughly
        // the slowest check because they overlap. RunSingleCheckAsync catches every exception,
        // including cancellation, so this await does not throw because of a check. With no checks
        // the array is empty and the report is Healthy.
        var results =
            await Task.WhenAll(_checks.Select(c => RunSingleCheckAsync(c, cancellationToken)));
        stopwatch.Stop();

        var report = new HealthReport
        {
            Results = results,
            TotalDuration = stopwatch.Elapsed,
            Timestamp = DateTimeOffset.UtcNow
        };

        _logger.Information(
            "Health check completed: {OverallStatus} ({HealthyCount}/{TotalCount} healthy) in {DurationMs}ms",
            report.OverallStatus,
            results.Count(r => r.Status == HealthStatus.Healthy),
            results.Length,
            stopwatch.ElapsedMilliseconds);

        return report;
    }

    private async Task<HealthCheckResult> RunSingleCheckAsync(IHealthCheck check, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var result = await check.CheckAsync(cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            // Only Degraded and Unhealthy results are logged here; Healthy ones appear only in the
            // summary count.
            if (result.Status != HealthStatus.Healthy)
                _logger.Warning(
                    "Health check {CheckName} returned {Status}: {Message}",
                    check.Name,
                    result.Status,
                    result.Message);

            return result;
        }
        catch (Exception ex)
        {
            // The time elapsed up to the throw becomes the result's duration and the exception
            // message becomes its message. A cancelled check is therefore reported as Unhealthy
            // rather than propagated.
            stopwatch.Stop();
            _logger.Error(ex, "Health check {CheckName} threw an exception", check.Name);
            return HealthCheckResult.Unhealthy(
                check.Name,
                stopwatch.Elapsed,
                ex.Message);
        }
    }
}
