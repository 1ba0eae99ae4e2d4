/*
 * Supplies the current UTC time, the current local time and the local UTC offset through one
 * abstraction.
 */
using OverlayOS.Domain.ValueObjects;
using System;

namespace OverlayOS.Application.Abstractions
{
    public interface IDateTimeProvider
    {
        DateTimeOffset UtcNow { get; }
        DateTimeOffset Now { get; }
        TimeSpan LocalOffset { get; }
    }
}
