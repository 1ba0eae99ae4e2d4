/*
 * Exposes the current time and time zone as display text, with change notification and disposal.
 */
using System;
using System.ComponentModel;

namespace OverlayOS.Application.Abstractions
{
    public interface IClockService : INotifyPropertyChanged, IDisposable
    {
        string TimeText { get; }
        string TimeZoneLabel { get; }
    }
}
