using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Repository for local tool catalog cache (synced from Workshop).
/// </summary>
public interface IToolCatalogRepository
{
    /// <summary>
    /// Get a catalog entry by its ID.
    /// </summary>
    Task<ToolCatalogEntry?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a catalog entry by package ID.
    /// </summary>
    Task<ToolCatalogEntry?> GetByPackageIdAsync(string packageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all cached catalog entries.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get catalog entries by category.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> GetByCategoryAsync(ToolCategory category, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get featured tools.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> GetFeaturedAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get popular tools ordered by downloads.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> GetPopularAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get recently updated tools.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> GetRecentAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get top rated tools.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> GetTopRatedAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search cached catalog.
    /// </summary>
    Task<IReadOnlyList<ToolCatalogEntry>> SearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add or update a catalog entry.
    /// </summary>
    Task UpsertAsync(ToolCatalogEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add or update multiple catalog entries.
    /// </summary>
    Task UpsertManyAsync(IEnumerable<ToolCatalogEntry> entries, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a catalog entry.
    /// </summary>
    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove stale entries older than the specified age.
    /// </summary>
    Task RemoveStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the last sync timestamp.
    /// </summary>
    Task<DateTime?> GetLastSyncTimeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Set the last sync timestamp.
    /// </summary>
    Task SetLastSyncTimeAsync(DateTime syncTime, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get cache size (number of entries).
    /// </summary>
    Task<int> CountAsync(CancellationToken cancellationToken = default);
}
