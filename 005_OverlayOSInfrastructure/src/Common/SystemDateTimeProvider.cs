using System;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Common;

/// <summary>
/// Provides real system time. Used in production environments.
/// Singleton pattern for efficiency - no per-call allocation.
/// </summary>
public sealed class SystemDateTimeProvider : IDateTimeProvider
{
    public static readonly SystemDateTimeProvider Instance = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public DateTimeOffset Now => DateTimeOffset.Now;
    /// <summary>
    /// Read from the clock on each access, so this value follows daylight saving changes while the
    /// process runs.
    /// </summary>
    public TimeSpan LocalOffset => DateTimeOffset.Now.Offset;
}
