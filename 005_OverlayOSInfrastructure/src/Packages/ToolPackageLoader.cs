using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Reads tool packages: zip files with manifest.json at their root.
/// </summary>
public class ToolPackageLoader : IToolPackageLoader
{
    private const string ManifestFileName = "manifest.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly ILogger<ToolPackageLoader> _logger;

    public ToolPackageLoader(ILogger<ToolPackageLoader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Extracts the package to a new folder under %TEMP%/OverlayOS/Extract and builds its
    /// ToolPackage (Source Community) from the manifest; the caller owns the extracted folder.
    /// </summary>
    public async Task<ToolPackageLoadResult> LoadPackageAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        var extractPath = Path.Combine(Path.GetTempPath(), "OverlayOS", "Extract", Guid.NewGuid().ToString("N"));
        try
        {
            var package = await ExtractManifestAsync(packagePath, cancellationToken);
            if (package is null)
            {
                return ToolPackageLoadResult.Failure("The package has no readable manifest with a tool key and display name.");
            }

            Directory.CreateDirectory(extractPath);
            await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, extractPath), cancellationToken);
            return ToolPackageLoadResult.Success(package, extractPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed to load package {Path}", packagePath);
            if (Directory.Exists(extractPath))
            {
                Directory.Delete(extractPath, recursive: true);
            }

            return ToolPackageLoadResult.Failure($"Failed to read package: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads only the manifest; null when there is none or it lacks a tool key or display name.
    /// </summary>
    public async Task<ToolPackage?> ExtractManifestAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        var entry = archive.GetEntry(ManifestFileName);
        if (entry is null)
        {
            return null;
        }

        OrphanedManifestDto? manifest;
        await using (var stream = entry.Open())
        {
            try
            {
                manifest = await JsonSerializer.DeserializeAsync<OrphanedManifestDto>(stream, JsonOptions, cancellationToken);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Invalid manifest in {Path}", packagePath);
                return null;
            }
        }

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.ToolKey) || string.IsNullOrWhiteSpace(manifest.DisplayName))
        {
            return null;
        }

        var packageId = manifest.PackageId ?? manifest.ToolKey;
        return OrphanedToolRecoveryService.CreatePackageFromManifest(manifest, packageId, packagePath, ToolSource.Community).Package;
    }

    /// <summary>
    /// True for an existing zip file that holds a manifest.json.
    /// </summary>
    public bool IsValidPackageFile(string packagePath)
    {
        if (!File.Exists(packagePath))
        {
            return false;
        }

        try
        {
            using var archive = ZipFile.OpenRead(packagePath);
            return archive.GetEntry(ManifestFileName) is not null;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
}
