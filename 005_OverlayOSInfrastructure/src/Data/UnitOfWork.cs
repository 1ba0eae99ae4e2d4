/*
 * Hands the save to the injected context, so all its tracked changes are committed together and EF
 * Core's written-entry count is returned.
 */
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Data;

public sealed class UnitOfWork : IUnitOfWork
{
    private readonly AppDbContext _context;

    public UnitOfWork(AppDbContext context)
    {
        _context = context;
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return _context.SaveChangesAsync(cancellationToken);
    }
}
