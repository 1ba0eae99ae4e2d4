using OverlayOS.Domain.Entities;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Validates tool packages before installation.
/// </summary>
public interface IToolPackageValidator
{
    /// <summary>
    /// Validate a package file.
    /// </summary>
    Task<ToolPackageValidationResult> ValidatePackageAsync(string packagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate a manifest.
    /// </summary>
    ToolPackageValidationResult ValidateManifest(string manifestJson);

    /// <summary>
    /// Get the maximum allowed package size in bytes.
    /// </summary>
    long MaxPackageSizeBytes { get; }

    /// <summary>
    /// Check if unsigned packages are allowed.
    /// </summary>
    bool AllowUnsignedPackages { get; }
}
