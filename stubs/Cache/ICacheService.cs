// Stand-in for the maker's framework (GALREVAN.Framework): the cache service the repository calls.
using System;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<T?> GetOrCreate<T>(string key, Func<Task<T>> factory);
        Task<T?> Get<T>(string key);
        Task Set<T>(string key, T value);
        Task Remove(string key);
    }
}
