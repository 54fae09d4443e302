// Stand-in for Microsoft.Practices.EnterpriseLibrary.Caching: cache managers hand on to
// System.Runtime.Caching.MemoryCache.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Caching;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    public enum CacheItemPriority { None, Low, Normal, High, NotRemovable }

    public interface ICacheItemExpiration { DateTimeOffset AbsoluteExpiration { get; } }

    public interface ICacheItemRefreshAction { void Refresh(string removedKey, object expiredValue); }

    public interface ICacheManager
    {
        void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations);
        object GetData(string key);
        void Remove(string key);
    }

    public static class CacheFactory
    {
        private static readonly ConcurrentDictionary<string, ICacheManager> _managers = new ConcurrentDictionary<string, ICacheManager>();

        public static ICacheManager GetCacheManager(string cacheManagerName)
        {
            return _managers.GetOrAdd(cacheManagerName, name => new MemoryCacheManager(name));
        }

        private class MemoryCacheManager : ICacheManager
        {
            private readonly MemoryCache _cache;

            public MemoryCacheManager(string name) { _cache = new MemoryCache(name); }

            /// <summary>
            /// Here refreshAction is ignored, so nothing is called back when an item expires or is
            /// removed, unlike Enterprise Library, which calls Refresh; priorities other than
            /// NotRemovable all become MemoryCache's Default.
            /// </summary>
            public void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations)
            {
                var policy = new CacheItemPolicy
                {
                    Priority = scavengingPriority == CacheItemPriority.NotRemovable ? System.Runtime.Caching.CacheItemPriority.NotRemovable : System.Runtime.Caching.CacheItemPriority.Default
                };
                if (expirations != null && expirations.Length > 0)
                    policy.AbsoluteExpiration = expirations.Min(e => e.AbsoluteExpiration);
                _cache.Set(key, value, policy);
            }

            public object GetData(string key) { return _cache.Get(key); }

            public void Remove(string key) { _cache.Remove(key); }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    public class AbsoluteTime : ICacheItemExpiration
    {
        public AbsoluteTime(TimeSpan timeFromNow) { AbsoluteExpiration = DateTimeOffset.Now.Add(timeFromNow); }

        public DateTimeOffset AbsoluteExpiration { get; private set; }
    }
}
