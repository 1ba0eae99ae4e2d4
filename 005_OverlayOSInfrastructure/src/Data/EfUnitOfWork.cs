/*
 * Forwards a save to the injected context, committing everything it tracks in one call and
 * returning the count EF Core reports.
 */
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Data;

public class EfUnitOfWork : IUnitOfWork
{
    private readonly AppDbContext _context;

    public EfUnitOfWork(AppDbContext context)
    {
        _context = context;
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return _context.SaveChangesAsync(cancellationToken);
    }
}
