using OverlayOS.Domain.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions
{
    public interface ISyncQueue
    {
        Task EnqueueAsync(SyncQueueItem item, CancellationToken cancellationToken = default);
        /// <summary>
        /// Callers must handle a list shorter than maxItems, including an empty one.
        /// </summary>
        Task<IReadOnlyList<SyncQueueItem>> DequeueBatchAsync(int maxItems, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a processed item off the queue; the removal is saved with the next SaveChangesAsync.
        /// </summary>
        Task RemoveAsync(SyncQueueItem item, CancellationToken cancellationToken = default);
    }
}
