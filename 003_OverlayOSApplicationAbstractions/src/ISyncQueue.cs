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
    }
}
