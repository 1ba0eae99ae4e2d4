namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Unit of work for coordinating database operations.
/// </summary>
public interface IUnitOfWork
{
    /// <summary>Save all pending changes.</summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
