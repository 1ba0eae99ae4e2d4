using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

/// <summary>
/// Tool windows placed on layouts. Reads are detached; add, update and delete are saved by
/// IUnitOfWork.SaveChangesAsync.
/// </summary>
public class ToolInstanceRepository(AppDbContext context) : IToolInstanceRepository
{
    public Task<ToolInstance?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        context.ToolInstances.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public async Task<IReadOnlyList<ToolInstance>> GetByLayoutAsync(Guid layoutId, CancellationToken cancellationToken = default) =>
        await context.ToolInstances.AsNoTracking().Where(x => x.LayoutId == layoutId).ToListAsync(cancellationToken);

    public Task AddAsync(ToolInstance instance, CancellationToken cancellationToken = default) =>
        context.ToolInstances.AddAsync(instance, cancellationToken).AsTask();

    public Task UpdateAsync(ToolInstance instance, CancellationToken cancellationToken = default)
    {
        context.ToolInstances.Update(instance);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(ToolInstance instance, CancellationToken cancellationToken = default)
    {
        context.ToolInstances.Remove(instance);
        return Task.CompletedTask;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await context.ToolInstances.FindAsync([id], cancellationToken);
        if (existing is not null)
        {
            context.ToolInstances.Remove(existing);
        }
    }

    public async Task<IReadOnlyList<ToolInstance>> GetByToolIdAsync(Guid toolId, CancellationToken cancellationToken = default) =>
        await context.ToolInstances.AsNoTracking().Where(x => x.ToolId == toolId).ToListAsync(cancellationToken);

    public Task<int> CountByToolIdAsync(Guid toolId, CancellationToken cancellationToken = default) =>
        context.ToolInstances.CountAsync(x => x.ToolId == toolId, cancellationToken);

    /// <summary>
    /// ToolInstance.ToolId holds the id of the Tool row written for a tool key, so the key is
    /// matched through that row (ignoring ASCII case, as the other key lookups do).
    /// </summary>
    public async Task<IReadOnlyList<ToolInstance>> GetByToolKeyAsync(string toolKey, CancellationToken cancellationToken = default) =>
        await context.ToolInstances.AsNoTracking()
            .Where(i => context.Tools.Any(t => t.Id == i.ToolId && t.Key.ToLower() == toolKey.ToLower()))
            .ToListAsync(cancellationToken);
}
