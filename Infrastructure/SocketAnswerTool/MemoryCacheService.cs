using Headphone.Domain.SocketAnswerTool;
using Microsoft.Extensions.Caching.Memory;

namespace Headphone.Infrastructure.SocketAnswerTool;

/// <summary>
/// Wraps IMemoryCache; entries never expire on their own and live until removed or cleared.
/// </summary>
public class MemoryCacheService : IMemoryCacheService
{
    private readonly IMemoryCache _cache;

    public MemoryCacheService(IMemoryCache cache)
    {
        _cache = cache;
    }

    public T? Get<T>(string key)
    {
        _cache.TryGetValue(key, out T? value);
        return value;
    }

    public void Set<T>(string key, T value)
    {
        // NeverRemove keeps entries through memory-pressure compaction, but explicit Remove and
        // ClearAll still evict them.
        MemoryCacheEntryOptions options = new MemoryCacheEntryOptions
        {
            Priority = CacheItemPriority.NeverRemove
        };

        // 注册回调以捕获过期事件
        options.PostEvictionCallbacks.Add(
            new PostEvictionCallbackRegistration
            {
                EvictionCallback = (k, v, r, s) =>
                {
                    // Runs on every eviction, including replacement by a later Set with the same
                    // key.
                    Console.WriteLine($"缓存项 {k} 被移除，原因：{r}");
                }
            }
        );

        _cache.Set(key, value, options);
    }

    public void Remove(string key)
    {
        _cache.Remove(key);
    }

    public bool Exists(string key)
    {
        // A key stored with a null value still counts as existing.
        return _cache.TryGetValue(key, out _); // 键存在就返回true
    }

    public void ClearAll()
    {
        // Clear is only available on the concrete MemoryCache; any other IMemoryCache makes this a
        // no-op. Compaction would keep the NeverRemove entries.
        if (_cache is MemoryCache memoryCache)
        {
            // 清空所有条目
            memoryCache.Clear();
        }
    }
}
