using System;
using System.Collections.Generic;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Result of a sync operation.
/// </summary>
public record StoreSyncResult
{
    /// <summary>
    /// Gets whether the sync was successful.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the error message if sync failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the number of entries added.
    /// </summary>
    public int EntriesAdded { get; init; }

    /// <summary>
    /// Gets the number of entries updated.
    /// </summary>
    public int EntriesUpdated { get; init; }

    /// <summary>
    /// Gets the number of entries removed.
    /// </summary>
    public int EntriesRemoved { get; init; }

    /// <summary>
    /// Gets the sync duration.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Creates a success result.
    /// </summary>
    public static StoreSyncResult Success(int added, int updated, int removed, TimeSpan duration)
    {
        // All three counts and the duration are stored as passed, with no range check, and
        // ErrorMessage stays null. Example: Success(3, 1, 0, TimeSpan.FromSeconds(2)) gives
        // IsSuccess true with three entries added.
        return new StoreSyncResult
        {
            IsSuccess = true,
            EntriesAdded = added,
            EntriesUpdated = updated,
            EntriesRemoved = removed,
            Duration = duration
        };
    }

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static StoreSyncResult Failure(string errorMessage)
    {
        // Only the message is set, so the counts stay 0 and Duration stays TimeSpan.Zero. A
        // failure looks like an empty sync unless IsSuccess is checked first. The message is
        // stored as given and not checked for null or empty.
        return new StoreSyncResult
        {
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
    }
}

/// <summary>
/// Result of checking for updates.
/// </summary>
public record UpdateCheckResult
{
    /// <summary>
    /// Gets whether updates are available.
    /// </summary>
    public bool HasUpdates { get; init; }

    /// <summary>
    /// Gets the available update details.
    /// </summary>
    public IReadOnlyList<PackageUpdateInfo> AvailableUpdates { get; init; } = Array.Empty<PackageUpdateInfo>();

    /// <summary>
    /// Gets the error message if the check failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Information about an available package update.
/// </summary>
public record PackageUpdateInfo
{
    /// <summary>
    /// Gets the package ID.
    /// </summary>
    public required string PackageId { get; init; }

    /// <summary>
    /// Gets the current installed version.
    /// </summary>
    public required string InstalledVersion { get; init; }

    /// <summary>
    /// Gets the available version.
    /// </summary>
    public required string LatestVersion { get; init; }

    /// <summary>
    /// Gets the download URL for the update.
    /// </summary>
    public required string DownloadUrl { get; init; }

    /// <summary>
    /// Gets whether this is a critical update.
    /// </summary>
    public bool IsCritical { get; init; }

    /// <summary>
    /// Gets the release notes for the update.
    /// </summary>
    public string? ReleaseNotes { get; init; }
}
