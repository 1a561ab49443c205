using Microsoft.Extensions.Caching.Memory;

namespace ALVOVIA.Utilities;

/// <summary>
/// The first call for a key stores a marker for the given time and returns false. Repeats within
/// that time return true until the marker expires or Remove clears it.
/// </summary>
public class MemoryRequestCacheService : IRequestCacheService
{
    private readonly IMemoryCache _cache;
    private static readonly object Sync = new();

    public MemoryRequestCacheService(IMemoryCache cache)
    {
        _cache = cache;
    }

    public bool IsDuplicate(string key, TimeSpan expiration)
    {
        // The check and the mark are one step, so of two identical requests only one gets false.
        lock (Sync)
        {
            if (_cache.TryGetValue(key, out _))
                return true;

            _cache.Set(key, true, expiration);
            return false;
        }
    }

    public void Remove(string key)
    {
        _cache.Remove(key);
    }
}
