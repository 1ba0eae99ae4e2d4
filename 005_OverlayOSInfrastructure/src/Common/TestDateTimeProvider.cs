/*
 * Keeps one stored time that changes only through SetNow or Advance, so code reading this clock
 * sees a frozen, steppable time.
 */
using System;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Common;

/// <summary>
/// Provides controllable time for testing. Can freeze and advance time.
/// </summary>
public sealed class TestDateTimeProvider : IDateTimeProvider
{
    private DateTimeOffset _now;

    public TestDateTimeProvider(DateTimeOffset now = default)
    {
        // Passing nothing, or the default value, starts the clock at the current UTC time.
        _now = now == default ? DateTimeOffset.UtcNow : now;
    }

    public DateTimeOffset UtcNow => _now.ToUniversalTime();
    public DateTimeOffset Now => _now;
    public TimeSpan LocalOffset => _now.Offset;

    public void SetNow(DateTimeOffset now) => _now = now;
    public void Advance(TimeSpan duration) => _now = _now.Add(duration);
}
