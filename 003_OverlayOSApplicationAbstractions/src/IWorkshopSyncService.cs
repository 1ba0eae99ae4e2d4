using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Service for syncing the local catalog cache with the remote Workshop.
/// </summary>
public interface IWorkshopSyncService
{
    /// <summary>
    /// Whether a sync is currently in progress.
    /// </summary>
    bool IsSyncing { get; }

    /// <summary>
    /// Last successful sync time.
    /// </summary>
    DateTime? LastSyncTime { get; }

    /// <summary>
    /// Syncs the catalog from the Workshop.
    /// </summary>
    /// <param name="force">If true, syncs regardless of cache freshness.</param>
    Task<StoreSyncResult> SyncCatalogAsync(bool force = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks for updates to installed tools.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an installed tool to the latest version.
    /// </summary>
    Task<ToolPackageInstallResult> UpdatePackageAsync(
        string packageId,
        Action<int, string>? progressCallback = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Event raised when sync status changes.
    /// </summary>
    event EventHandler<bool>? SyncStatusChanged;

    /// <summary>
    /// Event raised when updates are available.
    /// </summary>
    event EventHandler<UpdateCheckResult>? UpdatesAvailable;
}
