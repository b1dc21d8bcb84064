/*
 * Caches values under string keys, each tagged with a change index and the time it was last read.
 * Get returns a value only while the caller's change index still matches and the entry was read
 * within the lifespan; otherwise it drops the entry. Put empties the whole cache once it holds
 * more than the maximum, rather than evicting single entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AlbeRix
{
    public class ObjectCacheEntry<T>
    {
        public Int64 ChangeIndex { get;  internal set; }
        public DateTime LastAcccess { get; internal set; }
        public T Item { get;  internal set; }
        public ObjectCacheEntry(T item, Int64 changeIndex, DateTime lastAccess)
        {
            this.Item = item;
            this.ChangeIndex = changeIndex;
            this.LastAcccess = lastAccess;
        }
    }
    public class ObjectCache<T>
    {
        int maximumObjects;
        Int64 cacheEntryLifespanSeconds;
        ConcurrentDictionary<string, ObjectCacheEntry<T>> cache;
        public ObjectCache(int maximumObjects = 64, Int64 cacheEntryLifespanSeconds = 30)
        {
            // Both limits are clamped to at least 1, so zero or negative arguments still give a
            // working cache.
            this.maximumObjects = Math.Max(1, maximumObjects);
            this.cacheEntryLifespanSeconds = Math.Max(1, cacheEntryLifespanSeconds);
            cache = new ConcurrentDictionary<string, ObjectCacheEntry<T>>();
        }
        public T Put(string key, Int64 changeIndex, T o)
        {
            ObjectCacheEntry<T> oce = new ObjectCacheEntry<T>(o, changeIndex, DateTime.UtcNow);
            // The check runs before the add, so the cache can hold maximumObjects + 1 entries.
            // With 64, the 66th distinct key finds 65 entries, clears them all and leaves one.
            if (cache.Count>maximumObjects)
            {
                cache.Clear();
            }
            cache.AddOrUpdate(key, oce, (arg1, arg2) =>
            {
                return oce;
            });
            return o;
        }
        public bool Get(string key, Int64 changeIndex, out T o)
        {
            ObjectCacheEntry<T> oce=null;
            if (cache.TryGetValue(key, out oce))
            {
                // Seconds are truncated and made non-negative, so a clock set backwards still
                // yields an age. A successful read below resets the timestamp, which makes the
                // lifespan a sliding one.
                Int64 age = Math.Abs((Int64)DateTime.UtcNow.Subtract(oce.LastAcccess).TotalSeconds);
                if (oce.ChangeIndex == changeIndex && age < this.cacheEntryLifespanSeconds)
                {
                    oce.LastAcccess = DateTime.UtcNow;
                    o = oce.Item;
                    return true;
                }
                else
                {
                    // remove outdated cache entry, unless another thread has put a fresh one
                    cache.TryRemove(new KeyValuePair<string, ObjectCacheEntry<T>>(key, oce));
                }
            }
            o = default(T);
            return false;
        }
        public string BuildKey(params object[] objects)
        {
            return ObjectCacheUtilities.BuildKey(objects);
        }
        public void Clear()
        {
            this.cache.Clear();
        }
    }
}
