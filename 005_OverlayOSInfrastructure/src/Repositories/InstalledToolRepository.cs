/*
 * Reads and writes installed-tool rows through the shared AppDbContext. Every query runs without
 * change tracking, so callers get detached entities. To persist edits, a caller passes the entity
 * back to UpdateAsync, which attaches it and saves. Add, update and remove each call
 * SaveChangesAsync themselves, so each call commits its own change. Most list queries share a
 * display order of SortOrder, then DisplayName for ties.
 */
using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

public class InstalledToolRepository(AppDbContext context) : IInstalledToolRepository
{
    /// <summary>
    /// AsNoTracking keeps the result out of the context, so editing it changes nothing until it
    /// goes through UpdateAsync.
    /// </summary>
    public Task<InstalledTool?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        context.InstalledTools.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<InstalledTool?> GetByPackageIdAsync(Guid packageId, CancellationToken cancellationToken = default) =>
        context.InstalledTools.AsNoTracking().FirstOrDefaultAsync(x => x.PackageId == packageId, cancellationToken);

    /// <summary>
    /// Matches the whole key exactly, ignoring ASCII case, so '%' and '_' are plain characters.
    /// With more than one match the first row found is returned, in no set order.
    /// </summary>
    public Task<InstalledTool?> GetByToolKeyAsync(string toolKey, CancellationToken cancellationToken = default) =>
        context.InstalledTools.AsNoTracking().FirstOrDefaultAsync(x => x.ToolKey.ToLower() == toolKey.ToLower(), cancellationToken);

    /// <summary>
    /// Rows with equal SortOrder fall back to DisplayName: two tools at SortOrder 1 named Zip and
    /// Calc come out as Calc, then Zip.
    /// </summary>
    public async Task<IReadOnlyList<InstalledTool>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await context.InstalledTools.AsNoTracking().OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<InstalledTool>> GetBySourceAsync(ToolSource source, CancellationToken cancellationToken = default) =>
        await context.InstalledTools.AsNoTracking().Where(x => x.Source == source).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<InstalledTool>> GetEnabledAsync(CancellationToken cancellationToken = default) =>
        await context.InstalledTools.AsNoTracking().Where(x => x.IsEnabled).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<InstalledTool>> GetFavoritesAsync(CancellationToken cancellationToken = default) =>
        await context.InstalledTools.AsNoTracking().Where(x => x.IsFavorite).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToListAsync(cancellationToken);

    /// <summary>
    /// Tools never used (null LastUsedAt) are left out. The newest use comes first and at most
    /// count rows are returned, so count 0 yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<InstalledTool>> GetRecentlyUsedAsync(int count, CancellationToken cancellationToken = default) =>
        await context.InstalledTools.AsNoTracking().Where(x => x.LastUsedAt.HasValue).OrderByDescending(x => x.LastUsedAt).Take(count).ToListAsync(cancellationToken);

    /// <summary>
    /// This list is ordered by name only, so SortOrder has no effect here.
    /// </summary>
    public async Task<IReadOnlyList<InstalledTool>> GetWithUpdatesAsync(CancellationToken cancellationToken = default) =>
        await context.InstalledTools.AsNoTracking().Where(x => x.HasUpdate).OrderBy(x => x.DisplayName).ToListAsync(cancellationToken);

    public async Task AddAsync(InstalledTool tool, CancellationToken cancellationToken = default) { await context.InstalledTools.AddAsync(tool, cancellationToken); await context.SaveChangesAsync(cancellationToken); }

    /// <summary>
    /// Update attaches the detached entity and marks all of its properties modified, so every
    /// column is written, not only the changed ones.
    /// </summary>
    public async Task UpdateAsync(InstalledTool tool, CancellationToken cancellationToken = default) { context.InstalledTools.Update(tool); await context.SaveChangesAsync(cancellationToken); }

    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FindAsync first checks entities already tracked by this context and only then queries
        // the database.
        var existing = await context.InstalledTools.FindAsync([id], cancellationToken);
        // An unknown id returns without error, so removing the same id twice does not throw.
        if (existing is null) return;
        context.InstalledTools.Remove(existing);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the same exact match as GetByToolKeyAsync, so both agree on which keys count as
    /// installed.
    /// </summary>
    public Task<bool> IsInstalledAsync(string toolKey, CancellationToken cancellationToken = default) =>
        context.InstalledTools.AnyAsync(x => x.ToolKey.ToLower() == toolKey.ToLower(), cancellationToken);

    public Task<int> CountAsync(CancellationToken cancellationToken = default) => context.InstalledTools.CountAsync(cancellationToken);

    /// <summary>
    /// The filter and count run in the database rather than loading the rows.
    /// </summary>
    public Task<int> CountBySourceAsync(ToolSource source, CancellationToken cancellationToken = default) =>
        context.InstalledTools.CountAsync(x => x.Source == source, cancellationToken);
}
