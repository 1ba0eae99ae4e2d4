using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for running the store synchronization pipeline.
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Runs a sync cycle.
    /// </summary>
    Task RunSyncAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Tracks sync status for UI display.
/// </summary>
public interface ISyncStatusProvider
{
    /// <summary>
    /// Gets the last successful sync timestamp.
    /// </summary>
    DateTimeOffset? LastSyncUtc { get; }

    /// <summary>
    /// Gets the number of pending sync items.
    /// </summary>
    int PendingCount { get; }

    /// <summary>
    /// Gets whether a sync is currently in progress.
    /// </summary>
    bool IsSyncing { get; }

    /// <summary>
    /// Gets the last error message, if any.
    /// </summary>
    string LastErrorMessage { get; }

    /// <summary>
    /// Gets whether the app is online and can sync.
    /// </summary>
    bool IsOnline { get; }

    /// <summary>
    /// Raised when sync status changes.
    /// </summary>
    event EventHandler<SyncStatusChangedEventArgs> StatusChanged;
}
