namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Application-level cache abstraction.
/// </summary>
public partial interface ICacheService
{
    /// <summary>Retrieves from cache or invokes factory and caches the result.</summary>
    System.Threading.Tasks.Task<T?> GetOrCreateAsync<T>(
        string key,
        System.Func<System.Threading.Tasks.Task<T?>> factory,
        System.TimeSpan? expiry = null) where T : class;

    /// <summary>Synchronously retrieves from cache or invokes factory.</summary>
    T? GetOrCreate<T>(string key, System.Func<T?> factory, System.TimeSpan? expiry = null) where T : class;
}

/// <summary>
/// Hits and Misses are long counters; EntryCount is only a snapshot at the moment GetStatistics is
/// called.
/// </summary>
public record CacheStatistics(int EntryCount, long Hits, long Misses, long Evictions);
