using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

/// <summary>
/// The local cache of the Workshop catalog. Reads are detached; writes are saved at once.
/// </summary>
public class ToolCatalogRepository(AppDbContext context) : IToolCatalogRepository
{
    /// <summary>
    /// The entity comes back untracked, so changing it and calling SaveChangesAsync writes nothing;
    /// update through UpsertAsync.
    /// </summary>
    public Task<ToolCatalogEntry?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        context.CatalogEntries.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Matched exactly, ignoring ASCII case, as ToolPackageRepository matches package ids.
    /// </summary>
    public Task<ToolCatalogEntry?> GetByPackageIdAsync(string packageId, CancellationToken cancellationToken = default) =>
        context.CatalogEntries.AsNoTracking().FirstOrDefaultAsync(x => x.PackageId.ToLower() == packageId.ToLower(), cancellationToken);

    public async Task<IReadOnlyList<ToolCatalogEntry>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await context.CatalogEntries.AsNoTracking().OrderBy(x => x.DisplayName).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<ToolCatalogEntry>> GetByCategoryAsync(ToolCategory category, CancellationToken cancellationToken = default) =>
        await context.CatalogEntries.AsNoTracking().Where(x => x.Category == category).OrderBy(x => x.DisplayName).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<ToolCatalogEntry>> GetFeaturedAsync(int count, CancellationToken cancellationToken = default) =>
        await context.CatalogEntries.AsNoTracking().Where(x => x.IsFeatured).OrderBy(x => x.DisplayName).Take(count).ToListAsync(cancellationToken);

    /// <summary>
    /// There is no second sort key. Among entries with equal DownloadCount, which ones fill the
    /// last of the count slots is up to the database.
    /// </summary>
    public async Task<IReadOnlyList<ToolCatalogEntry>> GetPopularAsync(int count, CancellationToken cancellationToken = default) =>
        await context.CatalogEntries.AsNoTracking().OrderByDescending(x => x.DownloadCount).Take(count).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<ToolCatalogEntry>> GetRecentAsync(int count, CancellationToken cancellationToken = default) =>
        await context.CatalogEntries.AsNoTracking().OrderByDescending(x => x.LastUpdatedAt).Take(count).ToListAsync(cancellationToken);

    /// <summary>
    /// Equal ratings put the entry with more ratings first. For example, 4.5 from 200 ratings ranks
    /// above 4.5 from 3.
    /// </summary>
    public async Task<IReadOnlyList<ToolCatalogEntry>> GetTopRatedAsync(int count, CancellationToken cancellationToken = default) =>
        await context.CatalogEntries.AsNoTracking().OrderByDescending(x => x.Rating).ThenByDescending(x => x.RatingCount).Take(count).ToListAsync(cancellationToken);

    /// <summary>
    /// Matches name, short and full description and tags, ignoring case; an empty query gives all.
    /// </summary>
    public async Task<IReadOnlyList<ToolCatalogEntry>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // The filter runs in memory over the whole catalog, so every search reads every row.
        // Matches keep GetAllAsync's DisplayName order.
        var all = await GetAllAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(query))
        {
            return all;
        }

        // Surrounding spaces are dropped, so " clock " finds "Clock".
        var term = query.Trim();
        return all.Where(x =>
                x.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                x.ShortDescription.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (x.FullDescription?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                x.Tags.Any(t => t.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public async Task UpsertAsync(ToolCatalogEntry entry, CancellationToken cancellationToken = default)
    {
        await StageUpsertAsync(entry, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// One SaveChangesAsync covers the whole batch, so nothing reaches the database until every
    /// entry is staged.
    /// </summary>
    public async Task UpsertManyAsync(IEnumerable<ToolCatalogEntry> entries, CancellationToken cancellationToken = default)
    {
        foreach (var entry in entries)
        {
            await StageUpsertAsync(entry, cancellationToken);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FindAsync looks at entities this context already tracks before it queries. An unknown id
        // does nothing.
        var existing = await context.CatalogEntries.FindAsync([id], cancellationToken);
        if (existing is null) return;
        context.CatalogEntries.Remove(existing);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Drops the entries last written to the cache longer ago than maxAge.
    /// </summary>
    public async Task RemoveStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken = default)
    {
        // With a maxAge of 7 days, anything cached more than 168 hours before now (UTC) goes.
        // CachedAt is compared as stored, so it must be UTC.
        var cutoff = DateTime.UtcNow - maxAge;
        // The delete runs as one statement without loading rows or calling SaveChangesAsync.
        // Entities already tracked by this context are not detached.
        await context.CatalogEntries.Where(x => x.CachedAt < cutoff).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<DateTime?> GetLastSyncTimeAsync(CancellationToken cancellationToken = default) =>
        (await context.CatalogSyncStates.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == CatalogSyncState.SingletonId, cancellationToken))?.LastSyncTime;

    public async Task SetLastSyncTimeAsync(DateTime syncTime, CancellationToken cancellationToken = default)
    {
        // Sync state is one row under the fixed SingletonId. The first call adds it.
        var state = await context.CatalogSyncStates.FindAsync([CatalogSyncState.SingletonId], cancellationToken);
        if (state is null)
        {
            state = new CatalogSyncState();
            context.CatalogSyncStates.Add(state);
        }

        // The value is stored as given, with no conversion to UTC.
        state.LastSyncTime = syncTime;
        await context.SaveChangesAsync(cancellationToken);
    }

    public Task<int> CountAsync(CancellationToken cancellationToken = default) => context.CatalogEntries.CountAsync(cancellationToken);

    private async Task StageUpsertAsync(ToolCatalogEntry entry, CancellationToken cancellationToken)
    {
        // Local is searched first so that a package id repeated within one UpsertManyAsync batch,
        // ignoring case, updates the entry already added instead of adding a second one. The
        // database query is tracked, so UpdateFrom's changes are saved.
        var existing = context.CatalogEntries.Local.FirstOrDefault(x => string.Equals(x.PackageId, entry.PackageId, StringComparison.OrdinalIgnoreCase))
            ?? await context.CatalogEntries.FirstOrDefaultAsync(x => x.PackageId.ToLower() == entry.PackageId.ToLower(), cancellationToken);
        if (existing is null)
        {
            await context.CatalogEntries.AddAsync(entry, cancellationToken);
        }
        else
        {
            // The passed-in entry itself is never attached when a match exists; only the tracked
            // entity is changed.
            existing.UpdateFrom(entry);
        }
    }
}
