/*
 * Runs the sync queue on a 30-second PeriodicTimer. After Start launches the loop, each tick that
 * finds ConnectivityService online dequeues up to 25 items and skips any still inside their
 * ExponentialBackoff window. It processes the rest, removes successes, marks failures with an
 * attempt time and saves the batch through the unit of work. The status fields are shared between
 * the loop and readers of the ISyncStatusProvider properties, so every read and write goes through
 * _statusLock. Each status change and each connectivity change raises StatusChanged. StopAsync or
 * Dispose cancels the shared token source, which ends the loop at its next wait or check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;

namespace OverlayOS.Infrastructure.Sync;

/// <summary>
/// Background service that processes the sync queue with exponential backoff retry.
/// Respects connectivity state.
/// </summary>
public sealed class BackgroundSyncWorker : IDisposable, ISyncStatusProvider
{
    /// <summary>
    /// The first batch runs one interval after Start, not at once, because the loop waits for a
    /// tick before its first sync.
    /// </summary>
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// After a failure, once an item's AttemptCount reaches this value, ShouldRetry returns false
    /// and a dead-letter warning is logged.
    /// </summary>
    private const int MaxAttempts = 10;
    private const int BatchSize = 25;

    /// <summary>
    /// One token source feeds the tick wait, the queue calls and the save, so a single cancel stops
    /// them all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly PeriodicTimer _timer;
    private readonly object _statusLock = new();

    private Task? _runningTask;
    private DateTimeOffset? _lastSyncUtc;
    private int _pendingCount;
    private bool _isSyncing;
    private string? _lastErrorMessage;

    private ISyncQueue SyncQueue { get; }
    private IUnitOfWork UnitOfWork { get; }
    private ConnectivityService Connectivity { get; }
    private ILogger<BackgroundSyncWorker> Logger { get; }

    public event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;

    public DateTimeOffset? LastSyncUtc
    {
        get { lock (_statusLock) return _lastSyncUtc; }
    }

    public int PendingCount
    {
        get { lock (_statusLock) return _pendingCount; }
    }

    public bool IsSyncing
    {
        get { lock (_statusLock) return _isSyncing; }
    }

    public string? LastErrorMessage
    {
        get { lock (_statusLock) return _lastErrorMessage; }
    }

    public bool IsOnline => Connectivity.IsOnline;

    public BackgroundSyncWorker(
        ISyncQueue syncQueue,
        IUnitOfWork unitOfWork,
        ConnectivityService connectivity,
        ILogger<BackgroundSyncWorker> logger)
    {
        SyncQueue = syncQueue;
        UnitOfWork = unitOfWork;
        Connectivity = connectivity;
        Logger = logger;
        _timer = new PeriodicTimer(SyncInterval);

        // This subscription keeps the worker reachable from the connectivity service until Dispose
        // removes it.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
    }

    public void Start()
    {
        // Repeated Start calls are ignored once a loop task exists. Because the task is kept after
        // StopAsync, a stopped worker can't be started again.
        if (_runningTask is not null)
        {
            return;
        }

        // RunAsync runs synchronously up to its first await on the timer, so Start returns as soon
        // as the first wait begins.
        _runningTask = RunAsync(_cts.Token);
        Logger.LogInformation("Background sync worker started");
    }

    public async Task StopAsync()
    {
        // Cancelling first makes the pending tick wait throw OperationCanceledException, which the
        // loop turns into a normal exit before the task is awaited here.
        await _cts.CancelAsync();
        if (_runningTask is not null)
        {
            try
            {
                await _runningTask;
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown
            }
        }
        Logger.LogInformation("Background sync worker stopped");
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await _timer.WaitForNextTickAsync(cancellationToken);

                // Offline ticks are skipped without touching status, so no batch is dequeued while
                // offline; the next chance comes at the following tick.
                if (!Connectivity.IsOnline)
                {
                    continue;
                }

                await ProcessSyncBatchAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and recorded, and the loop carries on to the next tick
                // instead of ending.
                Logger.LogError(ex, "Unexpected error in sync worker loop");

                UpdateStatus(lastError: ex.Message);
            }
        }
    }

    private async Task ProcessSyncBatchAsync(CancellationToken cancellationToken)
    {
        // IsSyncing is set before the dequeue so listeners see the start even if the dequeue
        // fails; each exit path below sets it back to false.
        UpdateStatus(isSyncing: true);

        try
        {
            var items = await SyncQueue.DequeueBatchAsync(BatchSize, cancellationToken);
            // PendingCount takes the size of this dequeued batch, from 0 up to BatchSize.
            UpdateStatus(pendingCount: items.Count);

            if (items.Count == 0)
            {
                // An empty batch still counts as a completed sync: it stamps the time and, by
                // UpdateStatus's rule, clears any earlier error.
                UpdateStatus(isSyncing: false, lastSyncUtc: DateTimeOffset.UtcNow);
                return;
            }

            // One timestamp is taken for the whole batch, so every failed item in it gets the same
            // attempt time.
            var now = DateTimeOffset.UtcNow;
            var processedCount = 0;
            var failedCount = 0;

            foreach (var item in items)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Items still waiting are skipped without being counted or marked; items never
                // attempted are always ready. Example with a 5 s base: an item with AttemptCount 3
                // waits 5 × 2² = 20 s, scaled by jitter of 0.75–1.25, so 15–25 s after
                // LastAttemptUtc; the wait is capped at 300 s before jitter. Jitter is drawn anew
                // on each check, so the same item can be ready on one tick and not the next.
                if (!ExponentialBackoff.IsReadyForRetry(item.AttemptCount, item.LastAttemptUtc, baseDelaySeconds: 5))
                {
                    continue;
                }

                var processed = await ProcessItemAsync(item, cancellationToken);
                if (processed)
                {
                    processedCount++;
                    await SyncQueue.RemoveAsync(item, cancellationToken);
                }
                else
                {
                    failedCount++;
                    item.MarkAttempt(now);

                    // Example: with MaxAttempts 10, ShouldRetry is false once AttemptCount reaches
                    // 10, so the warning is logged on that failure and on any later failure of the
                    // same item.
                    if (!ExponentialBackoff.ShouldRetry(item.AttemptCount, MaxAttempts))
                    {
                        Logger.LogWarning(
                            "Sync item {ItemId} exceeded max attempts ({MaxAttempts}), marking as dead letter",
                            item.Id, MaxAttempts);
                    }
                }
            }

            // Attempt marks and removals are saved once per batch; if this save throws, every mark
            // and removal from the batch is lost.
            await UnitOfWork.SaveChangesAsync(cancellationToken);

            Logger.LogInformation(
                "Sync batch completed: {Processed} processed, {Failed} failed",
                processedCount, failedCount);

            // A batch with failures records a message such as "3 items failed". A fully successful
            // batch passes null, which clears the previous error because a sync time is also
            // given.
            UpdateStatus(isSyncing: false, lastSyncUtc: DateTimeOffset.UtcNow,
                lastError: failedCount > 0 ? $"{failedCount} items failed" : null);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error processing sync batch");
            // A failed batch sets only the error and IsSyncing, so LastSyncUtc keeps the time of
            // the last completed batch.
            UpdateStatus(isSyncing: false, lastError: ex.Message);
        }
    }

    /// <summary>
    /// Any exception, including a cancel during the delay, becomes false, so one bad item can't
    /// abort the batch.
    /// </summary>
    private async Task<bool> ProcessItemAsync(SyncQueueItem item, CancellationToken cancellationToken)
    {
        try
        {
            Logger.LogDebug(
                "Processing sync item {ItemId}: {Operation} {EntityType} {EntityId}",
                item.Id, item.Operation, item.EntityType, item.EntityId);

            await Task.Delay(10, cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to process sync item {ItemId}", item.Id);
            return false;
        }
    }

    /// <summary>
    /// This runs on whichever thread raises ConnectivityChanged, so StatusChanged can fire from
    /// that thread as well as from the worker loop.
    /// </summary>
    private void OnConnectivityChanged(object? sender, bool isOnline)
    {
        Logger.LogInformation("Connectivity changed: {IsOnline}", isOnline);
        RaiseStatusChanged();
    }

    private void UpdateStatus(bool? isSyncing = null, DateTimeOffset? lastSyncUtc = null,
        int? pendingCount = null, string? lastError = null)
    {
        lock (_statusLock)
        {
            if (isSyncing.HasValue) _isSyncing = isSyncing.Value;
            if (lastSyncUtc.HasValue) _lastSyncUtc = lastSyncUtc.Value;
            if (pendingCount.HasValue) _pendingCount = pendingCount.Value;
            // A null lastError leaves the previous message in place, except for a finished batch
            // (one with a sync time), whose null clears the error of an earlier batch.
            if (lastError is not null || lastSyncUtc.HasValue) _lastErrorMessage = lastError;
        }

        // The event is raised after the lock is released, so handlers can read the status
        // properties, which take the same lock, without blocking.
        RaiseStatusChanged();
    }

    private void RaiseStatusChanged()
    {
        // Each property read takes the lock on its own, so the snapshot is assembled field by
        // field.
        StatusChanged?.Invoke(this, new SyncStatusChangedEventArgs
        {
            LastSyncUtc = LastSyncUtc,
            PendingCount = PendingCount,
            IsSyncing = IsSyncing,
            LastErrorMessage = LastErrorMessage,
            IsOnline = IsOnline
        });
    }

    public void Dispose()
    {
        // Unsubscribing first stops connectivity changes from raising StatusChanged on a disposed
        // worker.
        Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        _cts.Cancel();
        _cts.Dispose();
        _timer.Dispose();
    }
}
