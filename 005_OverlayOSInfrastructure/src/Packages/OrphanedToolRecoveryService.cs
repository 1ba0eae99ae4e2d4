using System.Text.Json;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Service that recovers orphaned community tools that exist on disk but are missing from the database.
/// This can happen if an uninstall was interrupted or if the database was reset.
/// </summary>
public sealed class OrphanedToolRecoveryService : IOrphanedToolRecoveryService
{
    private readonly IToolPackageRepository _packageRepository;
    private readonly IInstalledToolRepository _installedToolRepository;
    private readonly ILogger<OrphanedToolRecoveryService> _logger;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Recomputed on each access; resolves under the user's roaming application data folder.
    /// </summary>
    private static string CommunityToolsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OverlayOS", "tools", "Community");

    public OrphanedToolRecoveryService(
        IToolPackageRepository packageRepository,
        IInstalledToolRepository installedToolRepository,
        ILogger<OrphanedToolRecoveryService> logger)
    {
        _packageRepository = packageRepository;
        _installedToolRepository = installedToolRepository;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<int> RecoverOrphanedToolsAsync(CancellationToken cancellationToken = default)
    {
        var recoveredCount = 0;

        try
        {
            _logger.LogInformation("Scanning for orphaned community tools in {Path}", CommunityToolsPath);

            if (!Directory.Exists(CommunityToolsPath))
            {
                _logger.LogInformation("Community tools directory does not exist: {Path}", CommunityToolsPath);
                return recoveredCount;
            }

            // Only direct subfolders are scanned; each one is treated as a single package
            // candidate.
            var directories = Directory.GetDirectories(CommunityToolsPath);
            _logger.LogInformation("Found {Count} folders in community tools directory", directories.Length);

            foreach (var packageFolder in directories)
            {
                // Cancellation is checked between packages, so a package already being recovered
                // runs to completion first.
                cancellationToken.ThrowIfCancellationRequested();

                var folderName = Path.GetFileName(packageFolder);
                if (string.IsNullOrWhiteSpace(folderName))
                    continue;

                // A failure in one folder is logged inside TryRecoverPackageAsync and returns
                // false, so the scan continues with the next folder.
                if (await TryRecoverPackageAsync(packageFolder, folderName, cancellationToken))
                {
                    recoveredCount++;
                }
            }

            if (recoveredCount > 0)
            {
                _logger.LogInformation("Recovered {Count} orphaned community tool(s)", recoveredCount);
            }
            else
            {
                _logger.LogDebug("No orphaned community tools found");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan for orphaned tools");
        }

        return recoveredCount;
    }

    private async Task<bool> TryRecoverPackageAsync(string packageFolder, string folderName, CancellationToken cancellationToken)
    {
        var manifestPath = FindManifestPath(packageFolder);
        if (manifestPath is null)
        {
            _logger.LogWarning("No manifest found in orphaned package folder: {Folder}", packageFolder);
            return false;
        }

        try
        {
            var json = await File.ReadAllTextAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<OrphanedManifestDto>(json, JsonOptions);

            // ToolKey and DisplayName are required because they feed the ToolPackage constructor
            // and the tracked-check lookup.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.ToolKey) || string.IsNullOrWhiteSpace(manifest.DisplayName))
            {
                _logger.LogWarning("Invalid manifest in orphaned package folder: {Folder}", packageFolder);
                return false;
            }

            // When the manifest omits PackageId, the folder name becomes the id, so renaming the
            // folder changes the recovered id.
            var packageId = manifest.PackageId ?? folderName;

            // Check if this package is already tracked
            if (await IsAlreadyTrackedAsync(packageId, manifest.ToolKey, cancellationToken))
            {
                return false; // Already tracked, nothing to recover
            }

            // Create and save the package record
            var (package, installedTool) = CreatePackageFromManifest(manifest, packageId, packageFolder);

            // The package is saved before the installed-tool record; if the second add throws, the
            // package row remains and the next scan sees it as tracked.
            await _packageRepository.AddAsync(package, cancellationToken).ConfigureAwait(false);
            await _installedToolRepository.AddAsync(installedTool, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Recovered orphaned tool: {ToolKey} ({DisplayName}) from {Folder}",
                package.ToolKey, package.DisplayName, packageFolder);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to recover orphaned package from {Folder}", packageFolder);
            return false;
        }
    }

    /// <summary>
    /// manifest.json takes precedence; a folder with neither file is skipped as unrecoverable.
    /// </summary>
    private static string? FindManifestPath(string packageFolder)
    {
        // Try manifest.json first, then manifest without extension
        var jsonPath = Path.Combine(packageFolder, "manifest.json");
        if (File.Exists(jsonPath))
            return jsonPath;

        var noExtPath = Path.Combine(packageFolder, "manifest");
        return File.Exists(noExtPath) ? noExtPath : null;
    }

    private async Task<bool> IsAlreadyTrackedAsync(string packageId, string toolKey, CancellationToken cancellationToken)
    {
        var existingPackage = await _packageRepository.GetByPackageIdAsync(packageId, cancellationToken).ConfigureAwait(false);
        if (existingPackage is not null)
            return true;

        var existingTool = await _packageRepository.GetByToolKeyAsync(toolKey, cancellationToken).ConfigureAwait(false);
        return existingTool is not null;
    }

    internal static (ToolPackage Package, InstalledTool InstalledTool) CreatePackageFromManifest(
        OrphanedManifestDto manifest,
        string packageId,
        string packageFolder,
        ToolSource source = ToolSource.Local)
    {
        // A missing or unparseable version falls back to 1.0.0 rather than failing the recovery.
        var version = SemanticVersion.TryParse(manifest.Version ?? "1.0.0", out var parsed)
            ? parsed!
            : new SemanticVersion(1, 0, 0);

        var author = manifest.Author is not null
            ? new ToolAuthor(manifest.Author.Name ?? "Unknown", manifest.Author.Url, manifest.Author.Email)
            : ToolAuthor.Unknown;

        // Category matches an enum name ignoring case; unknown names become General.
        var category = Enum.TryParse<ToolCategory>(manifest.Category ?? "General", true, out var cat)
            ? cat
            : ToolCategory.General;

        // Recovered packages are always marked Local regardless of where they came from (the
        // loader passes Community for a package being installed), and the default size is 300 by
        // 200 when not specified.
        var options = new ToolPackageOptions
        {
            Author = author,
            Source = source,
            Category = category,
            Icon = manifest.Icon,
            DefaultWidth = manifest.DefaultSize?.Width ?? 300,
            DefaultHeight = manifest.DefaultSize?.Height ?? 200,
            Tags = manifest.Tags?.ToList() ?? [],
            HasSettings = manifest.Settings?.HasSettings ?? false
        };

        var package = new ToolPackage(
            Guid.NewGuid(),
            packageId,
            manifest.ToolKey!,
            manifest.DisplayName!,
            manifest.Description ?? string.Empty,
            version,
            options);

        package.SetInstallPath(packageFolder);

        // The installed-tool record copies key, name, source and version from the package so both
        // records agree.
        var installedTool = new InstalledTool(
            Guid.NewGuid(),
            package.Id,
            package.ToolKey,
            package.DisplayName,
            package.Source,
            package.Version);
        installedTool.SetInstallPath(packageFolder);

        return (package, installedTool);
    }
}
