/*
 * Keeps a local tool catalog in step with a remote catalog API, checks installed tools against it
 * for newer versions, and downloads and installs updates. A sync fetches the whole catalog,
 * converts each tool record into a catalog entry, upserts them, deletes local entries the API no
 * longer lists, and only then records the sync time. The update check first runs a sync, which may
 * be skipped as too recent, then compares each installed version with the cached catalog. An
 * update asks the tool's download endpoint for a second URL, streams the package to a temporary
 * file, hands it to the installer and deletes the file afterwards. The shared _isSyncing flag lets
 * only one sync run at a time per instance.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Packages;

namespace OverlayOS.Infrastructure.Workshop;

/// <summary>
/// Service for automatic store synchronization.
/// Configurable via StoreSyncOptions, graceful error handling.
/// </summary>
public class WorkshopSyncService : IWorkshopSyncService
{
    private readonly IToolCatalogRepository _catalogRepository;
    private readonly IInstalledToolRepository _installedToolRepository;
    private readonly IToolPackageRepository _toolPackageRepository;
    private readonly IToolPackageInstaller _packageInstaller;
    private readonly HttpClient _httpClient;
    private readonly ILogger<WorkshopSyncService> _logger;
    private readonly StoreSyncOptions _options;

    /// <summary>
    /// Shared guard for SyncCatalogAsync: set by the atomic exchange before the try block and
    /// cleared only in its finally, so every sync that got past the exchange releases it.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// In-memory time of this instance's last completed sync; it is separate from the persisted
    /// time that drives MinSyncInterval and is not touched by skipped or failed syncs.
    /// </summary>
    private DateTime? _lastSyncTime;

    public WorkshopSyncService(
        IToolCatalogRepository catalogRepository,
        IInstalledToolRepository installedToolRepository,
        IToolPackageRepository toolPackageRepository,
        IToolPackageInstaller packageInstaller,
        HttpClient httpClient,
        ILogger<WorkshopSyncService> logger,
        StoreSyncOptions? options = null)
    {
        _catalogRepository = catalogRepository;
        _installedToolRepository = installedToolRepository;
        _toolPackageRepository = toolPackageRepository;
        _packageInstaller = packageInstaller;
        _httpClient = httpClient;
        _logger = logger;
        // With no options supplied, the defaults of StoreSyncOptions apply, including its API URL
        // and minimum interval.
        _options = options ?? new StoreSyncOptions();
    }

    public bool IsSyncing => _isSyncing;
    public DateTime? LastSyncTime => _lastSyncTime;

    /// <summary>
    /// Raised with true just before a sync starts its work and with false when it ends, on the
    /// calling thread; syncs skipped by the checks above the exchange raise nothing.
    /// </summary>
    public event EventHandler<bool>? SyncStatusChanged;
    public event EventHandler<UpdateCheckResult>? UpdatesAvailable;

    /// <summary>
    /// Synchronizes the catalog from the remote API.
    /// </summary>
    public async Task<StoreSyncResult> SyncCatalogAsync(
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        // Check if sync is disabled
        if (!_options.EnableSync)
        {
            _logger.LogDebug("Sync disabled via EnableSync option - using cached catalog");
            return StoreSyncResult.Success(0, 0, 0, TimeSpan.Zero);
        }

        // Fast, non-atomic pre-check so a call made during a running sync fails without reading
        // the repository; the real claim happens at the exchange below.
        if (_isSyncing)
        {
            return StoreSyncResult.Failure("Sync already in progress.");
        }

        // Check if we need to sync
        var lastSync = await _catalogRepository.GetLastSyncTimeAsync(cancellationToken);
        // A forced sync ignores the interval, and so does a catalog that has never synced. With a
        // 10-minute interval and a last sync 4 minutes ago, the call returns an all-zero success.
        if (!force && lastSync.HasValue)
        {
            var timeSinceLastSync = DateTime.UtcNow - lastSync.Value;
            if (timeSinceLastSync < _options.MinSyncInterval)
            {
                _logger.LogDebug("Skipping sync - last sync was {Ago} ago", timeSinceLastSync);
                return StoreSyncResult.Success(0, 0, 0, TimeSpan.Zero);
            }
        }

        // Claimed atomically: a second call that passed the check above while this one awaited
        // the last sync time stops here.
        if (Interlocked.Exchange(ref _isSyncing, true))
        {
            return StoreSyncResult.Failure("Sync already in progress.");
        }
        // The flag is already held here, so subscribers see true only for syncs that will reach
        // the finally block and report false.
        SyncStatusChanged?.Invoke(this, true);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting catalog sync from {Url}", _options.CatalogApiUrl);

            // Fetch catalog from API
            using var response = await _httpClient.GetAsync(_options.CatalogApiUrl, cancellationToken);
            
            // A non-success status becomes a failure result, and the finally still releases the
            // flag.
            if (!response.IsSuccessStatusCode)
            {
                return StoreSyncResult.Failure($"API returned {response.StatusCode}");
            }

            // JSON property names are matched case-insensitively. A missing required member on a
            // record below makes the reader throw JsonException, which the JsonException handler
            // turns into a failure result.
            var apiResponse = await response.Content.ReadFromJsonAsync<CatalogResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);

            if (apiResponse?.Tools == null)
            {
                return StoreSyncResult.Failure("Invalid catalog response.");
            }

            // Convert API response to entities
            var entries = apiResponse.Tools
                .Select(ConvertToEntity)
                .Where(e => e != null)
                .Cast<ToolCatalogEntry>()
                .ToList();

            // Track statistics
            var existingCatalog = await _catalogRepository.GetAllAsync(cancellationToken);
            // Ids are compared case-insensitively both here and for newIds, so "Foo" and "foo"
            // count as the same tool.
            var existingIds = existingCatalog.Select(e => e.PackageId).ToHashSet(StringComparer.OrdinalIgnoreCase);

            int added = 0, updated = 0;
            // Counts come from comparing against the catalog read before the upsert. With existing
            // {a, b} and incoming {B, c}, B counts as updated, c as added, and a is removed below.
            foreach (var entry in entries)
            {
                if (existingIds.Contains(entry.PackageId))
                    updated++;
                else
                    added++;
            }

            // Upsert entries
            await _catalogRepository.UpsertManyAsync(entries, cancellationToken);

            // Remove entries for tools no longer in the API
            var newIds = entries.Select(e => e.PackageId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Removal runs after the upsert, so the ids left are only those the API dropped.
            var removedIds = existingIds.Except(newIds).ToList();
            
            int removed = 0;
            foreach (var id in removedIds)
            {
                // Each id is looked up again to get the entity Id that RemoveAsync needs; an id
                // that no longer resolves is skipped and not counted.
                var entry = await _catalogRepository.GetByPackageIdAsync(id, cancellationToken);
                if (entry != null)
                {
                    await _catalogRepository.RemoveAsync(entry.Id, cancellationToken);
                    removed++;
                }
            }

            // Update sync time
            await _catalogRepository.SetLastSyncTimeAsync(DateTime.UtcNow, cancellationToken);
            
            stopwatch.Stop();
            _lastSyncTime = DateTime.UtcNow;

            _logger.LogInformation(
                "Catalog sync complete: {Added} added, {Updated} updated, {Removed} removed in {Duration}ms",
                added, updated, removed, stopwatch.ElapsedMilliseconds);

            return StoreSyncResult.Success(added, updated, removed, stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller cancelled: that is passed on, not reported as a timeout.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "Catalog sync timeout - API may be offline");
            return StoreSyncResult.Failure("Connection timeout - using cached catalog");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error during catalog sync - API may be offline");
            return StoreSyncResult.Failure("Network error - using cached catalog");
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "JSON parsing error during catalog sync");
            return StoreSyncResult.Failure($"Invalid response format: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during catalog sync");
            return StoreSyncResult.Failure($"Sync failed: {ex.Message}");
        }
        finally
        {
            // Runs for every exit from the try, including the rethrown cancellation, so a failed
            // sync never leaves the service stuck in the syncing state.
            _isSyncing = false;
            SyncStatusChanged?.Invoke(this, false);
        }
    }

    /// <summary>
    /// Checks for updates to installed packages.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Checking for tool updates");

            var installed = await _installedToolRepository.GetAllAsync(cancellationToken);
            // With nothing installed the method returns before syncing, so no network call is
            // made.
            if (installed.Count == 0)
            {
                return new UpdateCheckResult { HasUpdates = false };
            }

            // Refresh catalog first
            await SyncCatalogAsync(force: false, cancellationToken);

            var updates = new List<PackageUpdateInfo>();

            foreach (var tool in installed)
            {
                // The installed tool's PackageId is the local package's entity id; the package's
                // own PackageId is the string identifier the catalog is keyed by.
                var package = await _toolPackageRepository.GetByIdAsync(tool.PackageId, cancellationToken);
                var packageIdentifier = package?.PackageId;

                ToolCatalogEntry? catalogEntry;
                if (!string.IsNullOrWhiteSpace(packageIdentifier))
                {
                    catalogEntry = await _catalogRepository.GetByPackageIdAsync(packageIdentifier, cancellationToken);
                }
                else
                {
                    // Backward compatibility for records created before package identifier persistence.
                    catalogEntry = await _catalogRepository.GetByPackageIdAsync(tool.ToolKey, cancellationToken);
                }

                // SemanticVersion ordering decides the update, so an equal or older catalog
                // version yields nothing. A tool with no catalog entry is silently skipped.
                if (catalogEntry != null && catalogEntry.LatestVersion > tool.InstalledVersion)
                {
                    updates.Add(new PackageUpdateInfo
                    {
                        PackageId = packageIdentifier ?? tool.ToolKey,
                        InstalledVersion = tool.InstalledVersion.ToString(),
                        LatestVersion = catalogEntry.LatestVersion.ToString(),
                        DownloadUrl = catalogEntry.DownloadUrl,
                        IsCritical = false,
                        ReleaseNotes = null
                    });
                }
            }

            var result = new UpdateCheckResult
            {
                HasUpdates = updates.Count > 0,
                AvailableUpdates = updates
            };

            if (result.HasUpdates)
            {
                _logger.LogInformation("Found {Count} tool updates available", updates.Count);
                // The event fires only when at least one update was found, before the result is
                // returned to the caller.
                UpdatesAvailable?.Invoke(this, result);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for updates");
            return new UpdateCheckResult { HasUpdates = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Updates an installed package to its latest version via the tool's update endpoint.
    /// </summary>
    public async Task<ToolPackageInstallResult> UpdatePackageAsync(
        string packageId,
        Action<int, string>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Updating package: {PackageId}", packageId);

            // Three lookups in a fixed order: the catalog entry by string identifier, the local
            // package by the same identifier, then the installed tool by the package's entity Id.
            // The first one missing ends the update with a failure result.
            var catalogEntry = await _catalogRepository.GetByPackageIdAsync(packageId, cancellationToken);
            if (catalogEntry == null)
            {
                return ToolPackageInstallResult.Failure($"Package not found in catalog: {packageId}");
            }

            var package = await _toolPackageRepository.GetByPackageIdAsync(packageId, cancellationToken);
            if (package == null)
            {
                return ToolPackageInstallResult.Failure($"Package is not installed locally: {packageId}");
            }

            var installedTool = await _installedToolRepository.GetByPackageIdAsync(package.Id, cancellationToken);
            if (installedTool == null)
            {
                return ToolPackageInstallResult.Failure($"Installed tool record not found: {packageId}");
            }

            // Stays null if the download throws, so the finally block only deletes a file that was
            // fully returned.
            string? downloadedPath = null;
            try
            {
                progressCallback?.Invoke(5, "Preparing update...");
                downloadedPath = await DownloadPackageForUpdateAsync(catalogEntry, progressCallback, cancellationToken);

                progressCallback?.Invoke(60, "Installing update...");
                // Installer progress is mapped onto the 60–100 band of the caller's scale: an
                // installer value p of 50 gives 60 + (int)(50 × 0.40) = 80. The cast truncates
                // fractional values.
                InstallProgressCallback? installProgressCallback = progressCallback != null
                    ? (p, s) => progressCallback(60 + (int)(p * 0.40), s)
                    : null;
                return await _packageInstaller.UpdateAsync(installedTool.Id, downloadedPath, installProgressCallback, cancellationToken);
            }
            finally
            {
                // The downloaded package is deleted whether the installer returns or throws.
                if (!string.IsNullOrEmpty(downloadedPath))
                {
                    ToolPackageDownloader.CleanupDownload(downloadedPath);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller cancelled: that is passed on, not reported as a failed update.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating package: {PackageId}", packageId);
            return ToolPackageInstallResult.Failure($"Update failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Two-step download: a POST with no body to the catalog entry's URL must return JSON with a
    /// string "downloadUrl", which is then fetched with GET. Progress reports 10, 20 and 55 on the
    /// caller's 0–100 scale, and any HTTP error status throws.
    /// </summary>
    private async Task<string> DownloadPackageForUpdateAsync(
        ToolCatalogEntry catalogEntry,
        Action<int, string>? progressCallback,
        CancellationToken cancellationToken)
    {
        progressCallback?.Invoke(10, "Requesting download link...");

        using var presignResponse = await _httpClient.PostAsync(catalogEntry.DownloadUrl, content: null, cancellationToken);
        presignResponse.EnsureSuccessStatusCode();

        var presignJson = await presignResponse.Content.ReadAsStringAsync(cancellationToken);
        // Only a string-valued "downloadUrl" on the root object is accepted; a missing property, a
        // non-string value or a blank string throws InvalidOperationException.
        using var presignDoc = JsonDocument.Parse(presignJson);

        if (!presignDoc.RootElement.TryGetProperty("downloadUrl", out var downloadUrlElement) ||
            downloadUrlElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidOperationException("Update endpoint did not return a valid downloadUrl.");
        }

        var downloadUrl = downloadUrlElement.GetString();
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new InvalidOperationException("Update endpoint returned an empty download URL.");
        }

        progressCallback?.Invoke(20, "Downloading package...");

        // The root is normalised and its trailing separator removed, so appending exactly one
        // separator below gives a reliable prefix for the containment check.
        var downloadRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Path.Combine(Path.GetTempPath(), "OverlayOS", "Downloads")));
        // GetFullPath resolves ".." segments, so the prefix test rejects identifiers that escape
        // the root. "../x" resolves to the OverlayOS folder itself and throws, while "a/b" stays
        // inside the root and gets its own subfolder created below.
        var downloadPath = Path.GetFullPath(Path.Combine(downloadRoot, $"{catalogEntry.PackageId}.overlayostool"));
        if (!downloadPath.StartsWith(downloadRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Invalid package identifier for download: {catalogEntry.PackageId}");
        }
        var downloadDirectory = Path.GetDirectoryName(downloadPath);
        if (!string.IsNullOrWhiteSpace(downloadDirectory))
        {
            Directory.CreateDirectory(downloadDirectory);
        }

        // ResponseHeadersRead returns once the headers arrive, and the body is then streamed to
        // disk instead of being buffered in memory first.
        using var packageResponse = await _httpClient.GetAsync(
            downloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        packageResponse.EnsureSuccessStatusCode();

        await using var contentStream = await packageResponse.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create overwrites a leftover file of the same name from an earlier download.
        await using var fileStream = File.Create(downloadPath);
        await contentStream.CopyToAsync(fileStream, cancellationToken);

        progressCallback?.Invoke(55, "Download complete.");

        return downloadPath;
    }

    /// <summary>
    /// Converts API DTO to domain entity.
    /// </summary>
    private ToolCatalogEntry? ConvertToEntity(CatalogToolDto dto)
    {
        // Records without an identifier or display name are rejected here and filtered out by the
        // sync.
        if (string.IsNullOrWhiteSpace(dto.Identifier) || string.IsNullOrWhiteSpace(dto.DisplayName))
            return null;

        // Parse version
        var version = SemanticVersion.TryParse(dto.Version, out var semVer) && semVer != null
            ? semVer
            : new SemanticVersion(1, 0, 0);

        // Parse category
        var category = Enum.TryParse<ToolCategory>(dto.Category ?? "General", true, out var cat)
            ? cat
            : ToolCategory.General;

        // Build author
        var author = dto.Author != null
            ? new ToolAuthor(dto.Author.DisplayName, null, null)
            : ToolAuthor.Unknown;

        // Package identifier must match the manifest.json packageId and local ToolPackage.PackageId.
        var packageIdentifier = !string.IsNullOrWhiteSpace(dto.Identifier)
            ? dto.Identifier
            : dto.Id.ToString();

        // Always use the standardized runtime endpoint for downloads.
        var downloadUrl = $"{_options.CatalogApiUrl.TrimEnd('/')}/tools/{packageIdentifier}/download";

        // Combine preview URLs
        var previewUrls = new List<string>();
        // Preview URLs come first and screenshot URLs follow, in the order the API sends them.
        if (dto.PreviewUrls != null) previewUrls.AddRange(dto.PreviewUrls);
        if (dto.ScreenshotUrls != null) previewUrls.AddRange(dto.ScreenshotUrls);

        // Each conversion creates a new Guid, and fields the API does not supply are filled with
        // fixed defaults: zero rating, no minimum app version, not featured or verified, and the
        // current time for missing dates.
        return new ToolCatalogEntry(
            Guid.NewGuid(),
            packageId: dto.Identifier ?? dto.DisplayName.ToLowerInvariant().Replace(" ", "-"),
            displayName: dto.DisplayName,
            shortDescription: dto.ShortDescription ?? string.Empty,
            latestVersion: version,
            downloadUrl: downloadUrl,
            new ToolCatalogEntryOptions
            {
                FullDescription = dto.ShortDescription,
                Author = author,
                Category = category,
                IconUrl = dto.IconUrl,
                PreviewUrls = previewUrls,
                FileSizeBytes = dto.PackageSize ?? 0,
                Tags = dto.Tags?.ToList(),
                DownloadCount = dto.DownloadCount,
                Rating = 0.0,
                RatingCount = 0,
                PublishedAt = dto.PublishedAt ?? DateTime.UtcNow,
                LastUpdatedAt = dto.UpdatedAt ?? DateTime.UtcNow,
                MinAppVersion = null,
                IsFeatured = false,
                IsVerified = false
            }
        );
    }

    #region DTOs for API response

    private sealed record CatalogResponse
    {
        /// <summary>
        /// Marked required, so a response without "tools" makes deserialization throw instead of
        /// yielding null; an explicit null still reaches the null check in SyncCatalogAsync.
        /// </summary>
        public required List<CatalogToolDto> Tools { get; init; }
        public PaginationDto? Pagination { get; init; }
    }

    private sealed record PaginationDto
    {
        public int Page { get; init; }
        public int Limit { get; init; }
        public int Total { get; init; }
        public int TotalPages { get; init; }
    }

    private sealed record CatalogToolDto
    {
        /// <summary>
        /// Kept as a string even though it is only ever converted back to a string during
        /// conversion.
        /// </summary>
        public required string Id { get; init; }
        public required string Identifier { get; init; }
        public required string DisplayName { get; init; }
        public string? ShortDescription { get; init; }
        public required string Version { get; init; }
        public required string Category { get; init; }
        public string? IconUrl { get; init; }
        public string[]? PreviewUrls { get; init; }
        public string[]? ScreenshotUrls { get; init; }
        /// <summary>
        /// Null when the API sends no size; conversion stores 0 in that case.
        /// </summary>
        public long? PackageSize { get; init; }
        /// <summary>
        /// Not nullable, so an absent value deserializes as 0.
        /// </summary>
        public long DownloadCount { get; init; }
        public string[]? Tags { get; init; }
        public DateTime? PublishedAt { get; init; }
        public DateTime? UpdatedAt { get; init; }
        public AuthorInfoDto? Author { get; init; }
    }

    private sealed record AuthorInfoDto
    {
        public required string DisplayName { get; init; }
        public string? AvatarUrl { get; init; }
    }

    #endregion
}
