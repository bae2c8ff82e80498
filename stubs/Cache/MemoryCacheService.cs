// Stand-in for the maker's framework (GALREVAN.Framework): ICacheService over an in-process memory cache.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _cache;

        public MemoryCacheService(IMemoryCache cache)
        {
            _cache = cache;
        }

        public Task<T?> GetOrCreate<T>(string key, Func<Task<T>> factory) => _cache.GetOrCreateAsync(key, _ => factory());

        public Task<T?> Get<T>(string key) => Task.FromResult(_cache.Get<T>(key));

        public Task Set<T>(string key, T value)
        {
            _cache.Set(key, value);
            return Task.CompletedTask;
        }

        public Task Remove(string key)
        {
            _cache.Remove(key);
            return Task.CompletedTask;
        }
    }
}
