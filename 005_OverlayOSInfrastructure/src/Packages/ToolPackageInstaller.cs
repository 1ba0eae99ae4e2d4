using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Installs tool packages into %AppData%/OverlayOS/tools/Community/&lt;toolKey&gt; and records
/// their ToolPackage and InstalledTool.
/// </summary>
public class ToolPackageInstaller : IToolPackageInstaller
{
    private readonly IToolPackageLoader _loader;
    private readonly IToolPackageValidator _validator;
    private readonly IToolPackageRepository _packageRepository;
    private readonly IInstalledToolRepository _installedToolRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IToolPackageDownloader _downloader;
    private readonly IOrphanedToolRecoveryService _recoveryService;
    private readonly ILogger<ToolPackageInstaller> _logger;

    public ToolPackageInstaller(
        IToolPackageLoader loader,
        IToolPackageValidator validator,
        IToolPackageRepository packageRepository,
        IInstalledToolRepository installedToolRepository,
        IUnitOfWork unitOfWork,
        IToolPackageDownloader downloader,
        IOrphanedToolRecoveryService recoveryService,
        ILogger<ToolPackageInstaller> logger)
    {
        _loader = loader;
        _validator = validator;
        _packageRepository = packageRepository;
        _installedToolRepository = installedToolRepository;
        _unitOfWork = unitOfWork;
        _downloader = downloader;
        _recoveryService = recoveryService;
        _logger = logger;
    }

    private static string ToolsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OverlayOS", "tools");

    /// <inheritdoc />
    public string CommunityToolsPath => Path.Combine(ToolsRoot, "Community");

    /// <inheritdoc />
    public string CustomToolsPath => Path.Combine(ToolsRoot, "Custom");

    /// <inheritdoc />
    public async Task<ToolPackageInstallResult> InstallAsync(
        string packagePath,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Invoke(0, "Validating package...");
        var loaded = await ValidateAndLoadAsync(packagePath, cancellationToken);
        if (loaded.Failure is not null)
        {
            return loaded.Failure;
        }

        var package = loaded.Package!;
        var installPath = Path.Combine(CommunityToolsPath, package.ToolKey);
        var copied = false;
        var recorded = false;
        try
        {
            if (await _packageRepository.ExistsAsync(package.PackageId, cancellationToken) ||
                await _installedToolRepository.IsInstalledAsync(package.ToolKey, cancellationToken))
            {
                return ToolPackageInstallResult.Failure($"{package.DisplayName} is already installed.");
            }

            if (Directory.Exists(installPath))
            {
                return ToolPackageInstallResult.Failure($"The folder {installPath} already exists.");
            }

            progress?.Invoke(40, "Copying files...");
            copied = true;
            CopyDirectory(loaded.ExtractedPath!, installPath);

            progress?.Invoke(80, "Registering tool...");
            package.SetInstallPath(installPath);
            var installedTool = new InstalledTool(Guid.NewGuid(), package.Id, package.ToolKey, package.DisplayName, package.Source, package.Version);
            installedTool.SetInstallPath(installPath);

            recorded = true;
            await _packageRepository.AddAsync(package, cancellationToken);
            await _installedToolRepository.AddAsync(installedTool, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            progress?.Invoke(100, "Installed.");
            _logger.LogInformation("Installed {PackageId} {Version} to {Path}", package.PackageId, package.Version, installPath);
            return ToolPackageInstallResult.Success(installedTool, package, installPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installing {PackageId} failed", package.PackageId);
            if (recorded)
            {
                await RemoveRecordsAsync(package);
            }

            if (copied)
            {
                DeleteDirectory(installPath);
            }

            return ToolPackageInstallResult.Failure($"Installation failed: {ex.Message}");
        }
        finally
        {
            DeleteDirectory(loaded.ExtractedPath!);
        }
    }

    /// <inheritdoc />
    public async Task<ToolPackageInstallResult> InstallFromCatalogAsync(
        ToolCatalogEntry catalogEntry,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (await IsInstalledAsync(catalogEntry.PackageId, cancellationToken))
        {
            return ToolPackageInstallResult.Failure($"{catalogEntry.DisplayName} is already installed.");
        }

        var download = await _downloader.DownloadAsync(
            catalogEntry,
            progress is null ? null : (p, s) => progress(p / 2, s),
            cancellationToken);
        if (!download.IsSuccess)
        {
            return ToolPackageInstallResult.Failure(download.ErrorMessage ?? "Download failed.");
        }

        try
        {
            return await InstallAsync(
                download.DownloadPath!,
                progress is null ? null : (p, s) => progress(50 + p / 2, s),
                cancellationToken);
        }
        finally
        {
            ToolPackageDownloader.CleanupDownload(download.DownloadPath!);
        }
    }

    /// <inheritdoc />
    public async Task<ToolPackageInstallResult> UpdateAsync(
        Guid installedToolId,
        string newPackagePath,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default)
    {
        var installedTool = await _installedToolRepository.GetByIdAsync(installedToolId, cancellationToken);
        var package = installedTool is null ? null : await _packageRepository.GetByIdAsync(installedTool.PackageId, cancellationToken);
        if (installedTool is null || package is null)
        {
            return ToolPackageInstallResult.Failure("The tool to update is not installed.");
        }

        progress?.Invoke(0, "Validating package...");
        var loaded = await ValidateAndLoadAsync(newPackagePath, cancellationToken);
        if (loaded.Failure is not null)
        {
            return loaded.Failure;
        }

        var installPath = installedTool.InstallPath ?? package.InstallPath ?? Path.Combine(CommunityToolsPath, package.ToolKey);
        var backupPath = installPath + ".old-" + Guid.NewGuid().ToString("N");
        try
        {
            var newPackage = loaded.Package!;
            if (!string.Equals(newPackage.PackageId, package.PackageId, StringComparison.OrdinalIgnoreCase))
            {
                return ToolPackageInstallResult.Failure($"The package {newPackage.PackageId} is not an update of {package.PackageId}.");
            }

            if (newPackage.Version <= package.Version)
            {
                return ToolPackageInstallResult.Failure(
                    $"Version {newPackage.Version} is not newer than the installed {package.Version}.");
            }

            progress?.Invoke(40, "Replacing files...");
            if (Directory.Exists(installPath))
            {
                Directory.Move(installPath, backupPath);
            }

            CopyDirectory(loaded.ExtractedPath!, installPath);

            progress?.Invoke(80, "Recording new version...");
            package.UpdateVersion(newPackage.Version, newPackage.Description);
            package.SetInstallPath(installPath);
            installedTool.UpdateVersion(newPackage.Version);
            installedTool.SetInstallPath(installPath);
            await _packageRepository.UpdateAsync(package, cancellationToken);
            await _installedToolRepository.UpdateAsync(installedTool, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            DeleteDirectory(backupPath);
            progress?.Invoke(100, "Updated.");
            _logger.LogInformation("Updated {PackageId} to {Version}", package.PackageId, newPackage.Version);
            return ToolPackageInstallResult.Success(installedTool, package, installPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updating {PackageId} failed", package.PackageId);
            if (Directory.Exists(backupPath))
            {
                DeleteDirectory(installPath);
                Directory.Move(backupPath, installPath);
            }

            return ToolPackageInstallResult.Failure($"Update failed: {ex.Message}");
        }
        finally
        {
            DeleteDirectory(loaded.ExtractedPath!);
        }
    }

    /// <inheritdoc />
    public Task<bool> IsInstalledAsync(string packageId, CancellationToken cancellationToken = default) =>
        _packageRepository.ExistsAsync(packageId, cancellationToken);

    /// <inheritdoc />
    public Task<int> RecoverOrphanedToolsAsync(CancellationToken cancellationToken = default) =>
        _recoveryService.RecoverOrphanedToolsAsync(cancellationToken);

    private async Task<(ToolPackage? Package, string? ExtractedPath, ToolPackageInstallResult? Failure)> ValidateAndLoadAsync(
        string packagePath, CancellationToken cancellationToken)
    {
        var validation = await _validator.ValidatePackageAsync(packagePath, cancellationToken);
        if (!validation.IsValid)
        {
            return (null, null, ToolPackageInstallResult.Failure("Invalid package: " + string.Join(" ", validation.Errors)));
        }

        var load = await _loader.LoadPackageAsync(packagePath, cancellationToken);
        return load.IsSuccess
            ? (load.Package, load.ExtractedPath, null)
            : (null, null, ToolPackageInstallResult.Failure(load.ErrorMessage ?? "The package could not be read."));
    }

    private async Task RemoveRecordsAsync(ToolPackage package)
    {
        try
        {
            var installedTool = await _installedToolRepository.GetByPackageIdAsync(package.Id);
            if (installedTool is not null)
            {
                await _installedToolRepository.RemoveAsync(installedTool.Id);
            }

            await _packageRepository.RemoveAsync(package.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove the records of the failed install of {PackageId}", package.PackageId);
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), overwrite: true);
        }
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
