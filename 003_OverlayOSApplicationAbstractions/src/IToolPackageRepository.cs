/*
 * Declares the storage contract for installed tool packages, covering single-package lookups,
 * filtered or searched lists, writes and counts. A package can be found by record Guid, by package
 * ID string or by tool key, and lists can be narrowed by source, category or enabled state.
 */
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Repository for installed tool packages.
/// </summary>
public interface IToolPackageRepository
{
    /// <summary>
    /// The three single lookups return a nullable package, so a caller must handle a null result
    /// when nothing matches.
    /// </summary>
    Task<ToolPackage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ToolPackage?> GetByPackageIdAsync(string packageId, CancellationToken cancellationToken = default);
    Task<ToolPackage?> GetByToolKeyAsync(string toolKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToolPackage>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToolPackage>> GetBySourceAsync(ToolSource source, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToolPackage>> GetByCategoryAsync(ToolCategory category, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToolPackage>> GetEnabledAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToolPackage>> SearchAsync(string query, CancellationToken cancellationToken = default);
    Task AddAsync(ToolPackage package, CancellationToken cancellationToken = default);
    Task UpdateAsync(ToolPackage package, CancellationToken cancellationToken = default);
    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tests presence by package ID string, not by record Guid, so it pairs with
    /// GetByPackageIdAsync rather than GetByIdAsync.
    /// </summary>
    Task<bool> ExistsAsync(string packageId, CancellationToken cancellationToken = default);
    Task<int> CountBySourceAsync(ToolSource source, CancellationToken cancellationToken = default);
}
