using OverlayOS.Domain.Entities;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Loads tool packages from various sources (local files, Workshop downloads).
/// </summary>
public interface IToolPackageLoader
{
    /// <summary>
    /// Load a package from a local file path.
    /// </summary>
    Task<ToolPackageLoadResult> LoadPackageAsync(string packagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extract the manifest from a package without fully loading it.
    /// </summary>
    Task<ToolPackage?> ExtractManifestAsync(string packagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a path contains a valid package.
    /// </summary>
    bool IsValidPackageFile(string packagePath);
}
