using System.Collections.Generic;
using System.Linq;

namespace AlbeRix.Util
{
    /// <summary>
    /// Compares the items of two collections: both null counts as equal, only one null as different.
    /// </summary>
    public static class Compare
    {
        /// <summary>
        /// Lists and arrays are equal when they hold equal items in the same order.
        /// </summary>
        public static bool CompareItems<T>(IList<T> a, IList<T> b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Sets are equal when they hold the same items, in any order.
        /// </summary>
        public static bool CompareItems<T>(ISet<T> a, ISet<T> b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            return a.SetEquals(b);
        }
    }
}
