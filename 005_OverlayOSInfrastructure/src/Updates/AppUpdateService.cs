/*
 * Checks a release endpoint for a newer application version. Both public overloads lead into one
 * private method, which returns NoUpdate when checking is off or no URL is set. Otherwise it
 * fetches the latest release as JSON, compares its tag with the current version and, when the tag
 * is newer, raises UpdateAvailable before returning an Available result. HTTP errors, empty bodies
 * and exceptions become Failure results, while a cancel by the caller yields NoUpdate.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Updates;

public sealed class AppUpdateOptions
{
    /// <summary>
    /// A blank value turns checking off just as Enabled = false does.
    /// </summary>
    public string UpdateCheckUrl { get; set; } = string.Empty;
    /// <summary>
    /// When this is blank, the release's own page link from the response is used instead.
    /// </summary>
    public string DownloadPageUrl { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

public sealed class AppUpdateService : IAppUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AppUpdateService> _logger;
    private readonly AppUpdateOptions _options;

    public event EventHandler<AppUpdateCheckResult>? UpdateAvailable;

    public AppUpdateService(
        HttpClient httpClient,
        ILogger<AppUpdateService> logger,
        AppUpdateOptions options)
    {
        _httpClient = httpClient;
        _logger = logger;
        _options = options;
    }

    /// <summary>
    /// Uses the entry assembly's version, so the check compares against the running application.
    /// </summary>
    public Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default) =>
        CheckForUpdateAsync(GetCurrentVersion(), cancellationToken);

    /// <summary>
    /// This overload can't be cancelled.
    /// </summary>
    public Task<AppUpdateCheckResult> CheckForUpdateAsync(string currentVersion) =>
        CheckForUpdateAsync(currentVersion, CancellationToken.None);

    private async Task<AppUpdateCheckResult> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken)
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.UpdateCheckUrl))
        {
            return AppUpdateCheckResult.NoUpdate(currentVersion);
        }

        try
        {
            _logger.LogInformation("Checking for OverlayOS updates...");

            using var request = new HttpRequestMessage(HttpMethod.Get, _options.UpdateCheckUrl);
            request.Headers.Add("User-Agent", "OverlayOS-UpdateChecker");
            // This Accept value asks for the GitHub REST JSON format that GitHubRelease maps.
            request.Headers.Add("Accept", "application/vnd.github+json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Update check failed with status {StatusCode}", response.StatusCode);
                // A non-success status returns a Failure such as "HTTP 404" without reading the
                // body.
                return AppUpdateCheckResult.Failure($"HTTP {(int)response.StatusCode}");
            }

            var release = await response.Content.ReadFromJsonAsync<GitHubRelease>(cancellationToken: cancellationToken);
            if (release is null)
            {
                return AppUpdateCheckResult.Failure("Invalid response from update server.");
            }

            // A leading "v" is stripped, so a tag "v2.3.1" becomes "2.3.1"; a missing tag falls
            // back to "0.0.0".
            var latestVersion = release.TagName?.TrimStart('v') ?? "0.0.0";

            if (!IsNewerVersion(currentVersion, latestVersion))
            {
                _logger.LogInformation("OverlayOS is up to date (v{Version})", currentVersion);
                return AppUpdateCheckResult.NoUpdate(currentVersion);
            }

            // The configured download page wins; otherwise the release's html_url is used, or an
            // empty string if that is absent too.
            var downloadUrl = !string.IsNullOrWhiteSpace(_options.DownloadPageUrl)
                ? _options.DownloadPageUrl
                : release.HtmlUrl ?? string.Empty;

            var result = AppUpdateCheckResult.Available(currentVersion, latestVersion, downloadUrl, release.Body);
            _logger.LogInformation("Update available: v{Current} → v{Latest}", currentVersion, latestVersion);

            // The event fires on the caller's thread before the result is returned, and only when
            // a newer version was found.
            UpdateAvailable?.Invoke(this, result);
            return result;
        }
        // Only the caller's cancel means "no update"; an HTTP timeout is a failure like the rest.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return AppUpdateCheckResult.NoUpdate(currentVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check for updates");
            return AppUpdateCheckResult.Failure(ex.Message);
        }
    }

    private static string GetCurrentVersion()
    {
        var ver = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return ver?.ToString(3) ?? "1.0.0";
    }

    private static bool IsNewerVersion(string current, string latest)
    {
        // If either string fails to parse, no update is reported, so a tag like "2.4.0-beta" is
        // ignored.
        if (!Version.TryParse(current, out var c)) return false;
        if (!Version.TryParse(latest, out var l)) return false;
        // Version compares each part as a number, so "1.10.0" is newer than "1.9.2".
        return l > c;
    }

    // GitHub release JSON shape
    private sealed class GitHubRelease
    {
        /// <summary>
        /// These attributes map the snake_case fields of the release JSON onto these properties.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("tag_name")]
        public string? TagName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("html_url")]
        public string? HtmlUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("body")]
        public string? Body { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("draft")]
        public bool Draft { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("prerelease")]
        public bool Prerelease { get; set; }
    }
}
