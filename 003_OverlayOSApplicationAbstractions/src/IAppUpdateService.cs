namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Checks for application updates published on GitHub.
/// </summary>
public partial interface IAppUpdateService
{
    /// <summary>
    /// Checks if a newer version of the app is available on GitHub.
    /// Does NOT download or install anything yet.
    /// </summary>
    System.Threading.Tasks.Task<AppUpdateCheckResult> CheckForUpdateAsync(string currentVersion);
}

/// <summary>
/// Information about an available app update.
/// </summary>
public record AppUpdateCheckResult
{
    /// <summary>True if a newer version is available.</summary>
    public bool UpdateAvailable { get; init; }

    /// <summary>Latest version tag from GitHub.</summary>
    public string? LatestVersion { get; init; }

    /// <summary>Current version the user has.</summary>
    public string? CurrentVersion { get; init; }

    /// <summary>Download URL for the full package (.zip).</summary>
    public string? DownloadUrl { get; init; }

    /// <summary>Release notes / changelog from the release.</summary>
    public string? ReleaseNotes { get; init; }

    /// <summary>Error message if the check failed (e.g., network error).</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// LatestVersion stays null here; the check does not need to report the newest version when
    /// nothing newer is found.
    /// </summary>
    public static AppUpdateCheckResult NoUpdate(string currentVersion) => new()
    {
        UpdateAvailable = false,
        CurrentVersion = currentVersion
    };

    /// <summary>
    /// This is the only factory that sets UpdateAvailable to true, and the only one that fills
    /// DownloadUrl and LatestVersion.
    /// </summary>
    public static AppUpdateCheckResult Available(string currentVersion, string latestVersion,
                                                  string downloadUrl, string? releaseNotes) => new()
    {
        UpdateAvailable = true,
        CurrentVersion = currentVersion,
        LatestVersion = latestVersion,
        DownloadUrl = downloadUrl,
        ReleaseNotes = releaseNotes
    };

    /// <summary>
    /// CurrentVersion is left null on failure, so callers should not read it from a failed result.
    /// </summary>
    public static AppUpdateCheckResult Failure(string error) => new()
    {
        UpdateAvailable = false,
        ErrorMessage = error
    };
}
