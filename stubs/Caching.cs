// Stand-in for ABP's typed distributed cache: items are kept as JSON in Microsoft's IDistributedCache.
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem>
    where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(string key);

    Task SetAsync(string key, TCacheItem value);

    Task RemoveAsync(string key);
}

public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem>
    where TCacheItem : class
{
    private readonly IDistributedCache _cache;

    public DistributedCache(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<TCacheItem?> GetAsync(string key)
    {
        var bytes = await _cache.GetAsync(key).ConfigureAwait(false);
        return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
    }

    public Task SetAsync(string key, TCacheItem value)
    {
        // The item is stored with no entry options, so in this stub it has no expiry; ABP's cache
        // applies its global default entry options.
        return _cache.SetAsync(key, JsonSerializer.SerializeToUtf8Bytes(value));
    }

    public Task RemoveAsync(string key)
    {
        return _cache.RemoveAsync(key);
    }
}
