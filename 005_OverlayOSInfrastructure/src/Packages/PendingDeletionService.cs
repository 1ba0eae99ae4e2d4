/*
 * Keeps a JSON list of directory paths in pending-deletions.json under the local application data
 * OverlayOS folder, and deletes those directories when ProcessPendingDeletions runs.
 * MarkForPendingDeletionAsync first moves a community tool folder into a uniquely named
 * pending-deletion subfolder and then marks it, and each startup pass rewrites the list with only
 * what could not be removed. Public methods log failures instead of throwing, except for
 * cancellation.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Service for managing pending folder deletions.
/// Stores paths to be deleted on next application startup.
/// </summary>
public class PendingDeletionService : IPendingDeletionService
{
    private readonly ILogger<PendingDeletionService> _logger;
    private readonly string _pendingDeletionsFile;
    /// <summary>
    /// Shared by all instances and reused for every save, so the list is written as indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions s_writeIndentedOptions = new() { WriteIndented = true };

    public PendingDeletionService(ILogger<PendingDeletionService> logger)
    {
        _logger = logger;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var overlayDir = Path.Combine(appData, "OverlayOS");
        // Creates the OverlayOS folder up front, a no-op when it exists, so later writes of the
        // list file and the pending-deletion folder have a parent.
        Directory.CreateDirectory(overlayDir);
        _pendingDeletionsFile = Path.Combine(overlayDir, "pending-deletions.json");
    }

    /// <summary>
    /// Marks a folder path for deletion on next startup.
    /// </summary>
    public void MarkForDeletion(string directoryPath)
    {
        try
        {
            var pending = LoadPendingDeletions();
            // Skips paths already listed (default ordinal string comparison), so marking the same
            // folder twice neither duplicates it nor rewrites the file.
            if (!pending.Contains(directoryPath))
            {
                pending.Add(directoryPath);
                SavePendingDeletions(pending);
                _logger.LogInformation("Marked directory for deletion on next startup: {Path}", directoryPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to mark directory for deletion: {Path}", directoryPath);
        }
    }

    /// <summary>
    /// Processes pending deletions at application startup.
    /// Removes directories that were marked for deletion in a previous session.
    /// </summary>
    public void ProcessPendingDeletions()
    {
        try
        {
            var pending = LoadPendingDeletions();
            if (pending.Count == 0)
                return;

            _logger.LogInformation("Processing {Count} pending deletions", pending.Count);

            // Example: three listed paths with one locked; two are deleted and the file is
            // rewritten with just the locked one. If all go, the empty list removes the file.
            var stillPending = new List<string>();
            foreach (var path in pending)
            {
                if (TryDeleteDirectory(path))
                {
                    _logger.LogInformation("Successfully deleted pending directory: {Path}", path);
                }
                else if (Directory.Exists(path))
                {
                    // Only keep in pending list if directory still exists (locked)
                    stillPending.Add(path);
                    _logger.LogWarning("Failed to delete pending directory (will retry on next startup): {Path}", path);
                }
                else
                {
                    // Directory doesn't exist anymore, nothing to do
                    _logger.LogDebug("Pending directory no longer exists: {Path}", path);
                }
            }

            // Update the pending list with only the directories that couldn't be deleted
            SavePendingDeletions(stillPending);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error processing pending deletions");
        }
    }

    /// <summary>
    /// Moves %AppData%/OverlayOS/tools/Community/&lt;toolKey&gt; into the pending-deletion folder
    /// under %LocalAppData%/OverlayOS and marks it for deletion on next startup.
    /// </summary>
    public Task<string?> MarkForPendingDeletionAsync(string toolKey, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, before the move, and throws rather than returning
        // null.
        cancellationToken.ThrowIfCancellationRequested();
        var toolFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OverlayOS", "tools", "Community", toolKey);
        try
        {
            var pendingRoot = Path.Combine(Path.GetDirectoryName(_pendingDeletionsFile)!, "pending-deletion");
            Directory.CreateDirectory(pendingRoot);
            // The N format gives 32 hex digits without hyphens; the suffix keeps targets unique
            // when the same toolKey is removed more than once.
            var target = Path.Combine(pendingRoot, $"{toolKey}-{Guid.NewGuid():N}");
            // Moving first frees the original tool path right away, leaving the real delete to the
            // next ProcessPendingDeletions; if the move throws, nothing is marked and null is
            // returned.
            Directory.Move(toolFolder, target);
            MarkForDeletion(target);
            return Task.FromResult<string?>(target);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to move {Path} to pending deletion", toolFolder);
            return Task.FromResult<string?>(null);
        }
    }

    private bool TryDeleteDirectory(string path)
    {
        // A missing directory counts as deleted, so ProcessPendingDeletions drops it from the
        // list.
        if (!Directory.Exists(path))
            return true;

        try
        {
            // Clear read-only attributes on all files
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // Resetting to Normal removes read-only flags that would make the recursive
                    // delete fail; a file that cannot be changed is skipped so the rest still get
                    // reset.
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                catch { }
            }

            // Clear attributes on directories too
            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.SetAttributes(dir, FileAttributes.Directory);
                }
                catch { }
            }

            // A failure here, such as a file still in use, may leave a partly emptied tree and
            // returns false.
            Directory.Delete(path, recursive: true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete directory: {Path}", path);
            return false;
        }
    }

    private List<string> LoadPendingDeletions()
    {
        try
        {
            if (File.Exists(_pendingDeletionsFile))
            {
                var json = File.ReadAllText(_pendingDeletionsFile);
                // A JSON null becomes an empty list; a missing, unreadable or malformed file also
                // yields an empty list, so the next save overwrites it.
                return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load pending deletions file");
        }
        return new List<string>();
    }

    private void SavePendingDeletions(List<string> paths)
    {
        try
        {
            // An empty list removes the file instead of writing [], so the next load finds no file
            // and ProcessPendingDeletions returns at once.
            if (paths.Count == 0)
            {
                // No pending deletions - delete the file if it exists
                if (File.Exists(_pendingDeletionsFile))
                {
                    File.Delete(_pendingDeletionsFile);
                }
            }
            else
            {
                var json = JsonSerializer.Serialize(paths, s_writeIndentedOptions);
                File.WriteAllText(_pendingDeletionsFile, json);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save pending deletions file");
        }
    }
}
