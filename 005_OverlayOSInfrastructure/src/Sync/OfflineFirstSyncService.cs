/*
 * Runs one sync pass on demand: dequeues up to 25 queue items, records an attempt on each with one
 * shared timestamp and saves. Items are not processed or removed here, and an empty batch returns
 * without saving.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Sync;

public class OfflineFirstSyncService : ISyncService
{
    private ISyncQueue SyncQueue { get; }
    private IUnitOfWork UnitOfWork { get; }

    public OfflineFirstSyncService(ISyncQueue syncQueue, IUnitOfWork unitOfWork)
    {
        SyncQueue = syncQueue;
        UnitOfWork = unitOfWork;
    }

    public async Task RunSyncAsync(CancellationToken cancellationToken = default)
    {
        var items = await SyncQueue.DequeueBatchAsync(25, cancellationToken);
        if (items.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var item in items)
        {
            item.MarkAttempt(now);
        }

        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }
}
