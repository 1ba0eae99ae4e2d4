/*
 * Stores pending sync items in the SyncQueue table. Enqueue and remove only stage changes on the
 * shared context, which a caller must save. DequeueBatchAsync reads without removing, and items
 * leave the queue through RemoveAsync.
 */
using Microsoft.EntityFrameworkCore;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Infrastructure.Repositories;

public class SyncQueueRepository(AppDbContext context) : ISyncQueue
{
    public Task EnqueueAsync(SyncQueueItem item, CancellationToken cancellationToken = default) => context.SyncQueue.AddAsync(item, cancellationToken).AsTask();

    /// <summary>
    /// Loads all rows, then sorts them in memory: never-tried items (null LastAttemptUtc) come
    /// first, then the oldest attempt, with ties broken by fewer attempts. The rows stay tracked,
    /// so they can be passed to RemoveAsync.
    /// </summary>
    public async Task<IReadOnlyList<SyncQueueItem>> DequeueBatchAsync(int maxItems, CancellationToken cancellationToken = default) =>
        (await context.SyncQueue.ToListAsync(cancellationToken))
            .OrderBy(x => x.LastAttemptUtc?.UtcTicks ?? long.MinValue)
            .ThenBy(x => x.AttemptCount)
            .Take(maxItems)
            .ToList();

    /// <summary>
    /// Staged only, like EnqueueAsync.
    /// </summary>
    public Task RemoveAsync(SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        context.SyncQueue.Remove(item);
        return Task.CompletedTask;
    }
}
