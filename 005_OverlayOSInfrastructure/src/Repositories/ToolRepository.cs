using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

/// <summary>
/// Implementation of <see cref="IToolRepository"/> using Entity Framework Core.
/// Provides CRUD operations for tool entities.
/// </summary>
public class ToolRepository : IToolRepository
{
    private readonly AppDbContext _context;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToolRepository"/> class.
    /// </summary>
    /// <param name="context">The database context.</param>
    public ToolRepository(AppDbContext context)
    {
        _context = context;
    }

    /// <inheritdoc />
    public Task<Tool?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return _context.Tools
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <inheritdoc />
    public Task<Tool?> GetByKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        // Unlike ToolPackageRepository, this compares with plain equality, so case and wildcard
        // behaviour follow the database column rather than LIKE.
        return _context.Tools
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == key, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Tool>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.Tools
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task AddAsync(Tool tool, CancellationToken cancellationToken = default)
    {
        // Only stages the tool in the context; nothing is written until the caller saves changes
        // on the shared AppDbContext.
        return _context.Tools.AddAsync(tool, cancellationToken).AsTask();
    }
}
