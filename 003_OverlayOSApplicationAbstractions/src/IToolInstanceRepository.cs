using OverlayOS.Domain.Entities;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Repository for tool instances.
/// </summary>
public interface IToolInstanceRepository
{
    /// <summary>
    /// Returns null when no instance has this ID. The two DeleteAsync overloads remove the same
    /// record, either from a loaded instance or by ID alone.
    /// </summary>
    Task<ToolInstance?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToolInstance>> GetByLayoutAsync(Guid layoutId, CancellationToken cancellationToken = default);
    Task AddAsync(ToolInstance instance, CancellationToken cancellationToken = default);
    Task UpdateAsync(ToolInstance instance, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deleting here only stages the change; it is written when IUnitOfWork.SaveChangesAsync runs,
    /// so call that afterwards.
    /// </summary>
    Task DeleteAsync(ToolInstance instance, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get instances by tool ID.
    /// </summary>
    Task<IReadOnlyList<ToolInstance>> GetByToolIdAsync(Guid toolId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get the count of instances for a specific tool.
    /// </summary>
    Task<int> CountByToolIdAsync(Guid toolId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all instances of tools by their key (provider).
    /// </summary>
    Task<IReadOnlyList<ToolInstance>> GetByToolKeyAsync(string toolKey, CancellationToken cancellationToken = default);
}
