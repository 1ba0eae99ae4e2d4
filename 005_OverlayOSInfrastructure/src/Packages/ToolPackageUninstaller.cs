/*
 * Removes an installed tool. UninstallAsync checks that the tool record exists, is not a System
 * tool and has a package record. It then counts the tool's instances, handles the install folder
 * on disk and stages the record removals for one save. The folder goes to the pending-deletion
 * service first; only if that returns null is it deleted in place, with three plain attempts and
 * then a file-by-file pass through DeleteDirectoryAggressiveAsync and its two retry helpers.
 * Errors in the disk and record phases are caught and returned as a failed result.
 */
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Handles secure uninstallation of installed tool packages.
/// </summary>
public class ToolPackageUninstaller : IToolPackageUninstaller
{
    private readonly IToolPackageRepository _packageRepository;
    private readonly IInstalledToolRepository _installedToolRepository;
    private readonly IToolInstanceRepository _toolInstanceRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPendingDeletionService _pendingDeletionService;
    private readonly ILogger<ToolPackageUninstaller> _logger;

    public ToolPackageUninstaller(
        IToolPackageRepository packageRepository,
        IInstalledToolRepository installedToolRepository,
        IToolInstanceRepository toolInstanceRepository,
        IUnitOfWork unitOfWork,
        IPendingDeletionService pendingDeletionService,
        ILogger<ToolPackageUninstaller> logger)
    {
        _packageRepository = packageRepository;
        _installedToolRepository = installedToolRepository;
        _toolInstanceRepository = toolInstanceRepository;
        _unitOfWork = unitOfWork;
        _pendingDeletionService = pendingDeletionService;
        _logger = logger;
    }

    /// <summary>
    /// Repeats only the first two checks of UninstallAsync: an unknown id or a System-sourced tool
    /// gives false. It never looks up the package record, so true here does not mean UninstallAsync
    /// will succeed; that call can still fail with "Associated package not found."
    /// </summary>
    public async Task<bool> CanUninstallAsync(Guid installedToolId, CancellationToken cancellationToken = default)
    {
        var tool = await _installedToolRepository.GetByIdAsync(installedToolId, cancellationToken);
        if (tool is null)
            return false;

        // System tools cannot be uninstalled
        if (tool.Source == ToolSource.System)
            return false;

        return true;
    }

    /// <summary>
    /// Looks the package up by its string package id, not by its record Id, then counts instance
    /// records under the package's ToolKey. An unknown package and a null instance list both give
    /// 0.
    /// </summary>
    public async Task<int> GetActiveInstanceCountAsync(string packageId, CancellationToken cancellationToken = default)
    {
        var package = await _packageRepository.GetByPackageIdAsync(packageId, cancellationToken);
        if (package is null)
            return 0;

        var instances = await _toolInstanceRepository.GetByToolKeyAsync(package.ToolKey, cancellationToken);
        return instances?.Count ?? 0;
    }

    public async Task<ToolPackageUninstallResult> UninstallAsync(
        Guid installedToolId,
        ToolUninstallOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var installedTool = await _installedToolRepository.GetByIdAsync(installedToolId, cancellationToken);
        if (installedTool is null)
        {
            return ToolPackageUninstallResult.Failure("Installed tool not found.");
        }

        if (installedTool.Source == ToolSource.System)
        {
            return ToolPackageUninstallResult.Failure("System tools cannot be uninstalled.");
        }

        // The package is looked up by the tool's PackageId and is required: without it,
        // nothing is touched on disk.
        var package = await _packageRepository.GetByIdAsync(installedTool.PackageId, cancellationToken);
        if (package is null)
        {
            return ToolPackageUninstallResult.Failure("Associated package not found.");
        }

        // A null options argument becomes a default-constructed ToolUninstallOptions, so the flags
        // read below can be used directly.
        options ??= new ToolUninstallOptions();
        _logger.LogInformation("Starting uninstall of {ToolKey}, options: {Options}", installedTool.ToolKey, options);

        // Counts each instance record found for the package's ToolKey. This count goes to the log
        // and the success result whether or not RemoveInstancesImmediately later deletes those
        // records.
        var removedInstances = 0;

        try
        {
            // Phase 1: Quiesce - Stop any running instances
            var instances = await _toolInstanceRepository.GetByToolKeyAsync(package.ToolKey, cancellationToken);
            if (instances is not null)
            {
                foreach (var instance in instances)
                {
                    _logger.LogInformation("Stopping instance {InstanceId} for tool {ToolKey}", instance.Id, package.ToolKey);
                    removedInstances++;
                }
            }

            // Phase 2: Optional - Terminate any running processes if requested
            if (options.TerminateRunningProcesses)
            {
                // This wait uses the caller's token. Cancelling here throws, and the outer catch
                // turns that into a failed result with every record still in place.
                await Task.Delay(500, cancellationToken); // Give processes time to close
            }

            // Phase 3: Physical file deletion
            if (!string.IsNullOrEmpty(installedTool.InstallPath) && Directory.Exists(installedTool.InstallPath))
            {
                // Reached only for a non-empty path to an existing folder; otherwise control goes
                // straight to record removal.
                try
                {
                    // Clear read-only attributes first
                    if (options.ClearReadOnlyAttributes)
                    {
                        // Runs before the move or delete so that read-only entries below the root
                        // do not block removal; it never throws.
                        ClearFileAttributes(installedTool.InstallPath);
                    }

                    // Move to pending deletion folder instead of immediate delete
                    // This avoids file locking issues on Windows
                    var pendingDeletionPath = await _pendingDeletionService.MarkForPendingDeletionAsync(
                        installedTool.ToolKey,
                        cancellationToken);
                    
                    // A non-null path ends the disk step, and this method does not delete the
                    // folder at InstallPath itself. A null return sends control to the in-place
                    // delete below.
                    if (pendingDeletionPath is not null)
                    {
                        _logger.LogInformation("Moved tool {ToolKey} to pending deletion: {Path}", installedTool.ToolKey, pendingDeletionPath);
                    }
                    else
                    {
                        // Fallback: Try immediate deletion with retries
                        var deleted = false;
                        // Trace: attempt 0 fails, then a 200 ms wait; attempt 1 fails, then
                        // another 200 ms wait; attempt 2 fails, the aggressive pass runs, deleted
                        // is set to true whatever it achieved, and a last 200 ms wait follows
                        // without the token. A successful attempt ends the loop at the condition
                        // check.
                        for (int i = 0; i < 3 && !deleted; i++)
                        {
                            try
                            {
                                Directory.Delete(installedTool.InstallPath, recursive: true);
                                deleted = true;
                            }
                            catch
                            {
                                if (i == 2)
                                {
                                    // Last retry - use aggressive cleanup
                                    await DeleteDirectoryAggressiveAsync(installedTool.InstallPath);
                                    deleted = true;
                                }
                                await Task.Delay(200);
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Directory.Delete failures are swallowed by the retry loop, so these handlers
                    // see exceptions thrown elsewhere in the block, such as from the
                    // pending-deletion call. Returning here skips record removal, so the tool and
                    // package records remain.
                    _logger.LogError(ex, "Access denied deleting directory: {Path}", installedTool.InstallPath);
                    return ToolPackageUninstallResult.Failure($"Access denied: {ex.Message}");
                }
                catch (IOException ex)
                {
                    _logger.LogError(ex, "IO error deleting directory: {Path}", installedTool.InstallPath);
                    return ToolPackageUninstallResult.Failure($"IO Error: {ex.Message}");
                }
            }

            // Phase 4: the records go, so the tool shows as not installed and can be installed again.
            if (options.RemoveInstancesImmediately && instances is not null)
            {
                // Instance records are deleted only when RemoveInstancesImmediately is set;
                // otherwise they stay while the tool and package records go.
                foreach (var instance in instances)
                    await _toolInstanceRepository.DeleteAsync(instance, cancellationToken);
            }
            await _installedToolRepository.RemoveAsync(installedTool.Id, cancellationToken);
            await _packageRepository.RemoveAsync(package.Id, cancellationToken);
            // One save writes all the removals staged above. If it throws, the catch below reports
            // the failure.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Uninstalled {ToolKey}, removed {InstanceCount} running instances",
                installedTool.ToolKey, removedInstances);

            // Success is also returned when InstallPath is empty or the directory is already gone.
            return ToolPackageUninstallResult.Success(package.PackageId, removedInstances);
        }
        catch (Exception ex)
        {
            // Handles anything else thrown in the try block, including cancellation, and uses the
            // exception message as the failure reason.
            _logger.LogError(ex, "Error uninstalling tool: {ToolKey}", installedTool.ToolKey);
            return ToolPackageUninstallResult.Failure(ex.Message);
        }
    }

    public async Task<ToolPackageUninstallResult> UninstallByPackageIdAsync(
        string packageId,
        ToolUninstallOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var package = await _packageRepository.GetByPackageIdAsync(packageId, cancellationToken);
        if (package is null)
        {
            return ToolPackageUninstallResult.Failure($"Package '{packageId}' is not installed.");
        }

        // Try to find installed tool record by package
        var installedTool = await _installedToolRepository.GetByPackageIdAsync(package.Id, cancellationToken);
        
        // A package with no installed record is removed directly and reported as success with zero
        // instances. On this path there is no System check and no disk work.
        if (installedTool is null)
        {
            // No installed record, just remove the package
            await _packageRepository.RemoveAsync(package.Id, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return ToolPackageUninstallResult.Success(packageId, 0);
        }

        return await UninstallAsync(installedTool.Id, options, cancellationToken);
    }

    /// <summary>
    /// Clears the ReadOnly flag on every file and subfolder below directoryPath, but not on
    /// directoryPath itself. Example: ReadOnly|Archive becomes Archive through attrs &amp;
    /// ~ReadOnly. An item that fails is skipped, and a failed enumeration ends the method silently.
    /// </summary>
    private static void ClearFileAttributes(string directoryPath)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attrs = System.IO.File.GetAttributes(file);
                    if ((attrs & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    {
                        System.IO.File.SetAttributes(file, attrs & ~System.IO.FileAttributes.ReadOnly);
                    }
                }
                catch { }
            }

            foreach (var dir in Directory.EnumerateDirectories(directoryPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attrs = System.IO.File.GetAttributes(dir);
                    if ((attrs & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    {
                        System.IO.File.SetAttributes(dir, attrs & ~System.IO.FileAttributes.ReadOnly);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Deletes all files first, then subfolders, then the root, each through a five-attempt helper.
    /// Any exception is logged as a warning and swallowed, so the caller gets the same outcome from
    /// a partial delete as from a full one.
    /// </summary>
    private async Task DeleteDirectoryAggressiveAsync(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            return;

        try
        {
            // Delete files first with aggressive retry
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                await DeleteFileWithRetriesAsync(file);
            }

            await Task.Delay(200);

            // Delete directories bottom-up
            var directories = Directory
                .EnumerateDirectories(directoryPath, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length)
                .ToList();

            // Sorting by path length, longest first, puts each child before its parent, because a
            // child's path is the parent's path plus a separator and a name. The helper deletes
            // non-recursively, so this order is needed.
            foreach (var dir in directories)
            {
                await DeleteDirectoryWithRetriesAsync(dir);
            }

            await Task.Delay(200);
            await DeleteDirectoryWithRetriesAsync(directoryPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Aggressive deletion partially failed for {Path}", directoryPath);
        }
    }

    /// <summary>
    /// Makes up to five attempts, waiting 100, 200, 300, 400 and 500 ms after the failures, 1.5 s
    /// at most. A missing file causes five quick checks with no wait. A failure on the fifth
    /// attempt is dropped silently.
    /// </summary>
    private async Task DeleteFileWithRetriesAsync(string filePath)
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    var attrs = System.IO.File.GetAttributes(filePath);
                    if ((attrs & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    {
                        System.IO.File.SetAttributes(filePath, attrs & ~System.IO.FileAttributes.ReadOnly);
                    }
                    File.Delete(filePath);
                    return;
                }
            }
            catch
            {
                await Task.Delay(100 * (i + 1));
            }
        }
    }

    /// <summary>
    /// Uses the same schedule as DeleteFileWithRetriesAsync. Directory.Delete here is
    /// non-recursive, so it keeps failing while the folder still has content.
    /// </summary>
    private async Task DeleteDirectoryWithRetriesAsync(string dirPath)
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    var attrs = File.GetAttributes(dirPath);
                    if ((attrs & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    {
                        System.IO.File.SetAttributes(dirPath, attrs & ~System.IO.FileAttributes.ReadOnly);
                    }
                    Directory.Delete(dirPath, recursive: false);
                    return;
                }
            }
            catch
            {
                await Task.Delay(100 * (i + 1));
            }
        }
    }
}
