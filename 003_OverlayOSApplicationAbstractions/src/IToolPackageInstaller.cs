using OverlayOS.Domain.Entities;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Installs tool packages to the local system.
/// </summary>
public interface IToolPackageInstaller
{
    /// <summary>
    /// Install a tool from a local package file.
    /// </summary>
    Task<ToolPackageInstallResult> InstallAsync(
        string packagePath,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Install a tool from the Workshop catalog.
    /// </summary>
    Task<ToolPackageInstallResult> InstallFromCatalogAsync(
        ToolCatalogEntry catalogEntry,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update an installed tool to a new version.
    /// </summary>
    Task<ToolPackageInstallResult> UpdateAsync(
        Guid installedToolId,
        string newPackagePath,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a package is already installed.
    /// </summary>
    Task<bool> IsInstalledAsync(string packageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the default installation directory for community tools.
    /// </summary>
    string CommunityToolsPath { get; }

    /// <summary>
    /// Get the default installation directory for custom tools.
    /// </summary>
    string CustomToolsPath { get; }

    /// <summary>
    /// Recovers installed tools whose files exist on disk but have no matching database record.
    /// Returns the number of tools successfully recovered.
    /// </summary>
    Task<int> RecoverOrphanedToolsAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Progress callback for installation operations.
/// </summary>
public delegate void InstallProgressCallback(int progress, string status);
