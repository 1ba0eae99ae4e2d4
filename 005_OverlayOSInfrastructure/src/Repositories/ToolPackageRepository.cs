using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

/// <summary>
/// SQLite implementation of IToolPackageRepository
/// </summary>
public class ToolPackageRepository : IToolPackageRepository
{
    private readonly AppDbContext _context;

    public ToolPackageRepository(AppDbContext context)
    {
        _context = context;
    }

    public Task<ToolPackage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return _context.ToolPackages
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public Task<ToolPackage?> GetByPackageIdAsync(string packageId, CancellationToken cancellationToken = default)
    {
        // Matches the whole id exactly, ignoring ASCII case, so '%' and '_' are plain characters.
        return _context.ToolPackages
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.PackageId.ToLower() == packageId.ToLower(), cancellationToken);
    }

    public Task<ToolPackage?> GetByToolKeyAsync(string toolKey, CancellationToken cancellationToken = default)
    {
        // Matches like the package-id lookup: the whole key, without regard to ASCII case.
        return _context.ToolPackages
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.ToolKey.ToLower() == toolKey.ToLower(), cancellationToken);
    }

    public async Task<IReadOnlyList<ToolPackage>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.ToolPackages
            .AsNoTracking()
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ToolPackage>> GetBySourceAsync(ToolSource source, CancellationToken cancellationToken = default)
    {
        return await _context.ToolPackages
            .AsNoTracking()
            .Where(x => x.Source == source)
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ToolPackage>> GetByCategoryAsync(ToolCategory category, CancellationToken cancellationToken = default)
    {
        return await _context.ToolPackages
            .AsNoTracking()
            .Where(x => x.Category == category)
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ToolPackage>> GetEnabledAsync(CancellationToken cancellationToken = default)
    {
        return await _context.ToolPackages
            .AsNoTracking()
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ToolPackage>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace-only query returns every package, ordered by display name.
        if (string.IsNullOrWhiteSpace(query))
        {
            return await GetAllAsync(cancellationToken);
        }

        // SQLite-compatible search using LIKE with wildcards
        return await _context.ToolPackages
            .AsNoTracking()
            .Where(x =>
                EF.Functions.Like(x.DisplayName, $"%{query}%") ||
                EF.Functions.Like(x.Description, $"%{query}%") ||
                EF.Functions.Like(x.ToolKey, $"%{query}%"))
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);
    }

    public async Task AddAsync(ToolPackage package, CancellationToken cancellationToken = default)
    {
        await _context.ToolPackages.AddAsync(package, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(ToolPackage package, CancellationToken cancellationToken = default)
    {
        // Update marks the whole entity modified, so every column is written even if only one
        // value changed.
        _context.ToolPackages.Update(package);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FindAsync checks tracked entities before querying; an unknown id is a silent no-op
        // rather than an error.
        var package = await _context.ToolPackages.FindAsync([id], cancellationToken);
        if (package is not null)
        {
            _context.ToolPackages.Remove(package);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public Task<bool> ExistsAsync(string packageId, CancellationToken cancellationToken = default)
    {
        // Runs without AsNoTracking because AnyAsync returns no entities to track, and uses the
        // same exact match as GetByPackageIdAsync.
        return _context.ToolPackages
            .AnyAsync(x => x.PackageId.ToLower() == packageId.ToLower(), cancellationToken);
    }

    public Task<int> CountBySourceAsync(ToolSource source, CancellationToken cancellationToken = default)
    {
        return _context.ToolPackages.CountAsync(x => x.Source == source, cancellationToken);
    }
}
