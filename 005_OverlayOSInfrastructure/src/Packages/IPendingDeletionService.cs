namespace OverlayOS.Infrastructure.Packages;

public interface IPendingDeletionService
{
    /// <summary>
    /// The directory is recorded to be deleted later, not right away.
    /// </summary>
    void MarkForDeletion(string directoryPath);
    void ProcessPendingDeletions();

    /// <summary>
    /// Moves the tool's folder out of the Community folder and marks it for deletion on next
    /// startup; returns where it went, or null when the move failed.
    /// </summary>
    Task<string?> MarkForPendingDeletionAsync(string toolKey, CancellationToken cancellationToken);
}
