namespace OverlayOS.Infrastructure.Packages;

public interface IPendingDeletionService
{
    /// <summary>
    /// The directory is recorded to be deleted later, not right away.
    /// </summary>
    void MarkForDeletion(string directoryPath);
    void ProcessPendingDeletions();
}
