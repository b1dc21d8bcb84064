/*
 * Orders HomeSeerAPI.Pair values by their Name text alone, using a chosen string comparison that
 * defaults to ordinal and case-insensitive.
 */
using System;
using System.Collections.Generic;

namespace AlbeRix
{
    public class PairComparer : IComparer<HomeSeerAPI.Pair>
    {
        private StringComparison stringComparison;
        public PairComparer()
        {
            this.stringComparison = StringComparison.OrdinalIgnoreCase;
        }
        public PairComparer(StringComparison stringComparison)
        {
            this.stringComparison = stringComparison;
        }
        public int Compare(HomeSeerAPI.Pair x, HomeSeerAPI.Pair y)
        {
            return String.Compare(x.Name, y.Name, stringComparison);
        }
    }
}
