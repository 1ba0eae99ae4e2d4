using System;

namespace OverlayOS.Infrastructure.Sync;

public static class ExponentialBackoff
{
    private static readonly Random Jitter = new();

    /// <summary>
    /// Calculates the delay for a given attempt with jitter to avoid thundering herd.
    /// </summary>
    public static TimeSpan GetDelay(int attemptCount, double baseDelaySeconds = 5, double maxDelaySeconds = 300)
    {
        // Zero or negative attempts mean no delay, so a new item is retried at once.
        if (attemptCount <= 0)
        {
            return TimeSpan.Zero;
        }

        // With base 5: attempt 1 gives 5 s, attempt 3 gives 20 s, and attempt 7 gives 320 s,
        // capped at 300 s.
        var exponential = Math.Min(baseDelaySeconds * Math.Pow(2, attemptCount - 1), maxDelaySeconds);
        // The jitter factor lies in [0.75, 1.25), so a 20 s delay becomes between 15 and 25 s.
        var jitterFactor = 0.75 + (Jitter.NextDouble() * 0.5);
        return TimeSpan.FromSeconds(exponential * jitterFactor);
    }

    /// <summary>
    /// Determines whether a dead-letter threshold has been exceeded.
    /// </summary>
    public static bool ShouldRetry(int attemptCount, int maxAttempts = 10)
    {
        return attemptCount < maxAttempts;
    }

    /// <summary>
    /// Determines whether enough time has passed since the last attempt.
    /// </summary>
    public static bool IsReadyForRetry(int attemptCount, DateTimeOffset? lastAttemptUtc, double baseDelaySeconds = 5)
    {
        if (lastAttemptUtc is null)
        {
            return true;
        }

        // The delay is drawn with new jitter on every call, so readiness near the boundary can
        // change from one check to the next.
        var delay = GetDelay(attemptCount, baseDelaySeconds);
        return DateTimeOffset.UtcNow >= lastAttemptUtc.Value.Add(delay);
    }
}
