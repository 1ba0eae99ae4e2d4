using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using OverlayOS.Application.Abstractions;
using Serilog;

namespace OverlayOS.Infrastructure.Caching;

/// <summary>
/// Thread-safe in-memory cache with expiration support.
/// Uses ConcurrentDictionary for lock-free performance with automatic cleanup.
/// </summary>
public sealed class MemoryCacheService : ICacheService, IDisposable
{
    /// <summary>
    /// Expiry is checked against the real UTC clock, not an IDateTimeProvider.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    /// <summary>
    /// One lock for every key: a slow factory for one key blocks the creation of all other keys.
    /// </summary>
    private readonly SemaphoreSlim _factoryLock = new(1, 1);
    private readonly Timer _cleanupTimer;
    private readonly int _maxEntries;
    private long _hits;
    private long _misses;
    private long _evictions;
    private bool _disposed;

    /// <summary>
    /// Creates a new memory cache.
    /// </summary>
    /// <param name="maxItems">Maximum number of items before evicting LRU</param>
    /// <param name="cleanupInterval">How often to run cleanup for expired entries</param>
    public MemoryCacheService(int maxItems = 1000, TimeSpan? cleanupInterval = null)
    {
        _maxEntries = maxItems;
        // Period and first delay are both the cleanup interval, one minute when none is given.
        _cleanupTimer = new Timer(CleanupExpired, null,
            cleanupInterval ?? TimeSpan.FromMinutes(1),
            cleanupInterval ?? TimeSpan.FromMinutes(1));
    }

    /// <inheritdoc/>
    public T? Get<T>(string key) where T : class
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // An expired entry counts as a miss even though it is still stored.
        if (_cache.TryGetValue(key, out var entry) && !entry.IsExpired)
        {
            Interlocked.Increment(ref _hits);
            // Refreshing LastAccessed on each hit keeps often-read entries out of the next
            // eviction.
            entry.Touch();
            return (T)entry.Value;
        }

        Interlocked.Increment(ref _misses);

        // Remove expired entry lazily
        if (entry?.IsExpired == true)
        {
            // Lazy removal, so the timer is not the only thing that clears expired entries. Only
            // this expired entry goes; a fresh value stored under the key meanwhile stays.
            _cache.TryRemove(new KeyValuePair<string, CacheEntry>(key, entry));
        }

        return null;
    }

    /// <inheritdoc/>
    public async Task<T> GetOrCreateAsync<T>(
        string key,
        Func<CancellationToken, Task<T>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default) where T : class =>
        (await GetOrCreateCoreAsync<T>(key, async ct => await factory(ct), expiration, cancellationToken).ConfigureAwait(false))!;

    /// <inheritdoc/>
    public Task<T?> GetOrCreateAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiry = null) where T : class =>
        GetOrCreateCoreAsync<T>(key, _ => factory(), expiry, CancellationToken.None);

    /// <inheritdoc/>
    public T? GetOrCreate<T>(string key, Func<T?> factory, TimeSpan? expiry = null) where T : class =>
        GetOrCreateCoreAsync<T>(key, _ => Task.FromResult(factory()), expiry, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Returns the cached value or runs the factory once under the lock; a null from the factory
    /// is returned and not cached.
    /// </summary>
    private async Task<T?> GetOrCreateCoreAsync<T>(
        string key,
        Func<CancellationToken, Task<T?>> factory,
        TimeSpan? expiration,
        CancellationToken cancellationToken) where T : class
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Fast path: try to get without locking
        var cached = Get<T>(key);
        if (cached != null)
        {
            return cached;
        }

        // Slow path: use semaphore to prevent multiple concurrent factory calls
        await _factoryLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Double-check inside lock
            cached = Get<T>(key);
            if (cached != null)
            {
                return cached;
            }

            // Create and cache the value
            var value = await factory(cancellationToken).ConfigureAwait(false);
            if (value != null)
            {
                Set(key, value, expiration);
            }

            return value;
        }
        finally
        {
            _factoryLock.Release();
        }
    }

    /// <inheritdoc/>
    public void Set<T>(string key, T value, TimeSpan? expiration = null) where T : class
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        // Check if we need to evict
        EnsureCapacity();

        var entry = new CacheEntry(value, expiration);
        _cache[key] = entry;

        Log.Debug("Cache set: {Key}, Expires: {Expiration}", key,
            entry.ExpiresAt?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "never");
    }

    /// <inheritdoc/>
    public void Remove(string key)
    {
        if (_cache.TryRemove(key, out _))
        {
            Log.Debug("Cache removed: {Key}", key);
        }
    }

    /// <inheritdoc/>
    public void RemoveByPrefix(string prefix)
    {
        var keysToRemove = _cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }

        if (keysToRemove.Count > 0)
        {
            Log.Debug("Cache cleared {Count} entries with prefix: {Prefix}", keysToRemove.Count, prefix);
        }
    }

    /// <inheritdoc/>
    public void Clear()
    {
        var count = _cache.Count;
        _cache.Clear();
        Log.Information("Cache cleared: {Count} entries removed", count);
    }

    /// <inheritdoc/>
    public CacheStatistics GetStatistics()
    {
        return new CacheStatistics(
            _cache.Count,
            _hits,
            _misses,
            _evictions
        );
    }

    /// <summary>
    /// When the cache is full, drops the quarter that was read least recently. Example: 1000
    /// entries evicts 250. With fewer than 4 entries Count/4 is 0, so nothing is removed and the
    /// cache can grow past the limit.
    /// </summary>
    private void EnsureCapacity()
    {
        if (_cache.Count < _maxEntries)
        {
            return;
        }

        // Simple LRU eviction - remove least recently accessed. Each pair is removed only while
        // it still holds the entry that was picked, so a value replaced meanwhile stays.
        var toEvict = _cache
            .OrderBy(x => x.Value.LastAccessed)
            .Take(_cache.Count / 4) // Remove 25% of entries
            .ToList();

        foreach (var pair in toEvict)
        {
            if (_cache.TryRemove(pair))
            {
                Interlocked.Increment(ref _evictions);
            }
        }

        Log.Debug("Cache evicted {Count} entries (LRU)", toEvict.Count);
    }

    /// <summary>
    /// Runs on a thread-pool thread from the timer, at the same time as reads and writes.
    /// </summary>
    private void CleanupExpired(object? state)
    {
        if (_disposed)
        {
            return;
        }

        // Pairs, not keys, so an entry replaced by a fresh value after this listing stays.
        var expiredKeys = _cache
            .Where(x => x.Value.IsExpired)
            .ToList();

        foreach (var pair in expiredKeys)
        {
            _cache.TryRemove(pair);
        }

        if (expiredKeys.Count > 0)
        {
            Log.Debug("Cache cleanup: {Count} expired entries removed", expiredKeys.Count);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so timer callbacks that are already queued return early.
        _disposed = true;
        _cleanupTimer.Dispose();
        _factoryLock.Dispose();
        _cache.Clear();
    }

    private sealed class CacheEntry
    {
        public object Value { get; }
        public DateTimeOffset? ExpiresAt { get; }
        public DateTimeOffset LastAccessed { get; private set; }

        /// <summary>
        /// Entries with no expiration never expire and leave only through eviction, Remove or
        /// Clear.
        /// </summary>
        public bool IsExpired => ExpiresAt.HasValue && DateTimeOffset.UtcNow > ExpiresAt.Value;

        public CacheEntry(object value, TimeSpan? expiration)
        {
            Value = value;
            LastAccessed = DateTimeOffset.UtcNow;
            ExpiresAt = expiration.HasValue
                ? DateTimeOffset.UtcNow.Add(expiration.Value)
                : null;
        }

        public void Touch()
        {
            LastAccessed = DateTimeOffset.UtcNow;
        }
    }
}
