using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Uninstalls tool packages from the local system.
/// </summary>
public interface IToolPackageUninstaller
{
    /// <summary>
    /// Uninstall a tool package.
    /// </summary>
    Task<ToolPackageUninstallResult> UninstallAsync(
        Guid installedToolId,
        ToolUninstallOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uninstall by package ID.
    /// </summary>
    Task<ToolPackageUninstallResult> UninstallByPackageIdAsync(
        string packageId,
        ToolUninstallOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a tool can be uninstalled.
    /// </summary>
    Task<bool> CanUninstallAsync(Guid installedToolId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the number of active instances using a tool.
    /// </summary>
    Task<int> GetActiveInstanceCountAsync(string packageId, CancellationToken cancellationToken = default);
}
