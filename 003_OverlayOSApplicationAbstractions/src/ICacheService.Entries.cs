using System;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for cache operations.
/// </summary>
public partial interface ICacheService
{
    /// <summary>
    /// Gets a cached value.
    /// </summary>
    T? Get<T>(string key) where T : class;

    /// <summary>
    /// Gets a cached value or creates it via factory.
    /// </summary>
    Task<T> GetOrCreateAsync<T>(
        string key,
        Func<CancellationToken, Task<T>> factory,
        TimeSpan? expiration = null,
        CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Sets a cached value.
    /// </summary>
    void Set<T>(string key, T value, TimeSpan? expiration = null) where T : class;

    /// <summary>
    /// Removes a cached value.
    /// </summary>
    void Remove(string key);

    /// <summary>
    /// Removes all values matching a prefix.
    /// </summary>
    void RemoveByPrefix(string prefix);

    /// <summary>
    /// Clears all cached values.
    /// </summary>
    void Clear();

    /// <summary>
    /// Gets cache statistics.
    /// </summary>
    CacheStatistics GetStatistics();
}
