/*
 * Gives read access to layouts as detached entities and stages new ones. AddAsync only adds the
 * layout to the context's pending changes, and nothing reaches the database until a caller saves
 * this same context.
 */
using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

public class LayoutRepository(AppDbContext context) : ILayoutRepository
{
    public Task<Layout?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => context.Layouts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    public async Task<IReadOnlyList<Layout>> GetAllAsync(CancellationToken cancellationToken = default) => await context.Layouts.AsNoTracking().ToListAsync(cancellationToken);
    public Task AddAsync(Layout layout, CancellationToken cancellationToken = default) => context.Layouts.AddAsync(layout, cancellationToken).AsTask();
}
