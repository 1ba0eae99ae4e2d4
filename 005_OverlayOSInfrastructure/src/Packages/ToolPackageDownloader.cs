/*
 * Fetches a catalog entry's package in two HTTP steps. First it POSTs to the entry's DownloadUrl,
 * whose JSON reply must hold a string downloadUrl; then it streams a GET of that address into a
 * file named after the package id. Progress goes to 0 before the link request and 10 before the
 * body. It then rises from 10 toward 100 in proportion to bytes received when the length is known,
 * and ends at 100. Other errors are logged, the file is deleted, and a Failure result carries the
 * message; cancellation exceptions propagate to the caller.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Downloads tool packages through the Workshop's download endpoint: a POST to the entry's
/// DownloadUrl answers with a <c>downloadUrl</c>, which is then fetched into
/// %TEMP%/OverlayOS/Downloads/&lt;packageId&gt;.overlayostool.
/// </summary>
public class ToolPackageDownloader : IToolPackageDownloader
{
    private readonly ILogger<ToolPackageDownloader> _logger;
    private readonly HttpClient _httpClient;

    public ToolPackageDownloader(ILogger<ToolPackageDownloader> logger, HttpClient? httpClient)
    {
        _logger = logger;
        // When no client is supplied, the downloader creates its own HttpClient.
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Gets the folder downloads are written to.
    /// </summary>
    public static string DownloadDirectory => Path.Combine(Path.GetTempPath(), "OverlayOS", "Downloads");

    /// <inheritdoc />
    public async Task<DownloadResult> DownloadAsync(
        ToolCatalogEntry catalogEntry,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The package id becomes part of a file path, so it is resolved to a full path and must
        // stay inside the download folder. An id such as "../x" or a rooted path resolves outside
        // and is refused before any request. The trailing separator in the check stops a sibling
        // folder whose name merely starts with "Downloads" from passing.
        var downloadPath = Path.GetFullPath(Path.Combine(DownloadDirectory, $"{catalogEntry.PackageId}.overlayostool"));
        if (!downloadPath.StartsWith(Path.GetFullPath(DownloadDirectory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return DownloadResult.Failure($"Invalid package identifier for download: {catalogEntry.PackageId}");
        }

        try
        {
            progress?.Invoke(0, "Requesting download link...");
            using var linkResponse = await _httpClient.PostAsync(catalogEntry.DownloadUrl, content: null, cancellationToken);
            linkResponse.EnsureSuccessStatusCode();

            using var linkDoc = JsonDocument.Parse(await linkResponse.Content.ReadAsStringAsync(cancellationToken));
            // A missing property or a non-string value gives null and becomes a Failure. A body
            // that is not JSON at all throws inside Parse and is caught below.
            var downloadUrl = linkDoc.RootElement.TryGetProperty("downloadUrl", out var urlElement) &&
                              urlElement.ValueKind == JsonValueKind.String
                ? urlElement.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return DownloadResult.Failure("Download endpoint did not return a valid downloadUrl.");
            }

            progress?.Invoke(10, "Downloading package...");
            Directory.CreateDirectory(DownloadDirectory);
            // ResponseHeadersRead returns once the headers arrive, so the body is copied to disk
            // in 80 KB chunks instead of being buffered whole in memory.
            using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(downloadPath))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // Without a Content-Length header, total is null, the test is false, and
                    // progress stays at 10 until the end. Example: 45 of 90 bytes gives 10 + 45 *
                    // 90 / 90 = 55, computed in long before the cast.
                    if (total > 0)
                    {
                        progress?.Invoke(10 + (int)(received * 90 / total.Value), "Downloading package...");
                    }
                }
            }

            progress?.Invoke(100, "Download complete.");
            _logger.LogInformation("Downloaded {PackageId} to {Path}", catalogEntry.PackageId, downloadPath);
            return DownloadResult.Success(downloadPath);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Download of {PackageId} failed", catalogEntry.PackageId);
            // Removes any partly written file so that a failed download leaves nothing behind.
            CleanupDownload(downloadPath);
            return DownloadResult.Failure($"Download failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes a downloaded package; a missing or locked file is left alone.
    /// </summary>
    public static void CleanupDownload(string downloadPath)
    {
        // IO and access errors are swallowed, so a cleanup problem cannot replace the failure
        // result that the caller is about to receive.
        try
        {
            if (File.Exists(downloadPath))
            {
                File.Delete(downloadPath);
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
