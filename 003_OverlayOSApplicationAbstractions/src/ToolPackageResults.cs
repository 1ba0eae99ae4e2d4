using OverlayOS.Domain.Entities;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Result of installing a tool package.
/// </summary>
public record ToolPackageInstallResult
{
    public bool IsSuccess { get; init; }
    public InstalledTool? InstalledTool { get; init; }
    public ToolPackage? Package { get; init; }
    public string? ErrorMessage { get; init; }
    public string? InstallPath { get; init; }

    /// <summary>
    /// Only success fills InstalledTool, Package and InstallPath; on failure they stay null and
    /// only ErrorMessage is set.
    /// </summary>
    public static ToolPackageInstallResult Success(InstalledTool installedTool, ToolPackage package, string installPath) =>
        new() { IsSuccess = true, InstalledTool = installedTool, Package = package, InstallPath = installPath };

    public static ToolPackageInstallResult Failure(string errorMessage) =>
        new() { IsSuccess = false, ErrorMessage = errorMessage };
}

/// <summary>
/// Result of loading a tool package from a file.
/// </summary>
public record ToolPackageLoadResult
{
    public bool IsSuccess { get; init; }
    public ToolPackage? Package { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ExtractedPath { get; init; }

    /// <summary>
    /// Package and ExtractedPath are set only on success; check IsSuccess before reading them.
    /// </summary>
    public static ToolPackageLoadResult Success(ToolPackage package, string extractedPath) =>
        new() { IsSuccess = true, Package = package, ExtractedPath = extractedPath };

    public static ToolPackageLoadResult Failure(string errorMessage) =>
        new() { IsSuccess = false, ErrorMessage = errorMessage };
}

/// <summary>
/// Result of uninstalling a tool package.
/// </summary>
public record ToolPackageUninstallResult
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public int RemovedInstanceCount { get; init; }
    public string? PackageId { get; init; }

    /// <summary>
    /// RemovedInstanceCount defaults to zero, which is also what a failure reports.
    /// </summary>
    public static ToolPackageUninstallResult Success(string packageId, int removedInstanceCount = 0) =>
        new() { IsSuccess = true, PackageId = packageId, RemovedInstanceCount = removedInstanceCount };

    /// <summary>
    /// PackageId stays null on failure, so callers must track which package they asked to remove.
    /// </summary>
    public static ToolPackageUninstallResult Failure(string errorMessage) =>
        new() { IsSuccess = false, ErrorMessage = errorMessage };
}

/// <summary>
/// Options for uninstalling a tool package.
/// </summary>
public record ToolUninstallOptions
{
    /// <summary>
    /// If true, remove all installed instances immediately.
    /// If false, mark for removal on next sync.
    /// </summary>
    public bool RemoveInstancesImmediately { get; init; }

    /// <summary>
    /// If true, preserve user data (settings, logs).
    /// If false, permanently delete all data.
    /// </summary>
    public bool PreserveUserData { get; init; } = true;

    /// <summary>
    /// If true, skip confirmation prompts.
    /// </summary>
    public bool Force { get; init; }

    /// <summary>
    /// If true, end running processes that hold the tool's files before removing them.
    /// </summary>
    public bool TerminateRunningProcesses { get; init; }

    /// <summary>
    /// If true, clear read-only attributes so the tool's files can be deleted.
    /// </summary>
    public bool ClearReadOnlyAttributes { get; init; } = true;
}
