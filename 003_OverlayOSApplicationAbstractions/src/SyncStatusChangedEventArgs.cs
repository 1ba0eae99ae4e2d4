namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Event args for sync status changes.
/// </summary>
public class SyncStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Null when no sync has completed yet.
    /// </summary>
    public DateTimeOffset? LastSyncUtc { get; init; }
    public int PendingCount { get; init; }
    public bool IsSyncing { get; init; }
    public string? LastErrorMessage { get; init; }
    public bool IsOnline { get; init; }
}
