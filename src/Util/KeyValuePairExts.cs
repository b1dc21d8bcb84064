/*
 * Extension that swaps a pair's key and value, so (1, "a") becomes ("a", 1).
 */
using System.Collections.Generic;

namespace AlbeRix.Util
{
    public static class KeyValuePairExts
    {
        public static KeyValuePair<TValue, TKey> Reverse<TKey, TValue>(this KeyValuePair<TKey, TValue> @this)
        {
            return new KeyValuePair<TValue, TKey>(@this.Value, @this.Key);
        }
    }
}
