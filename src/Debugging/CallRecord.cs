/*
 * Holds one member's call statistics and the stopwatch that times the call in progress.
 */
using System.Diagnostics;

namespace AlbeRix.Debugging
{
    public class CallRecord
    {
        internal Stopwatch StopWatch { get; private set; }

        public string MemberName { get; private set; }

        public long Count { get; internal set; }
        /// <summary>
        /// Both are in whole milliseconds: the sum over all calls and the largest single call.
        /// </summary>
        public long TotalTime { get; internal set; }
        public long LongestTime { get; internal set; }

        public CallRecord(string MemberName)
        {
            StopWatch = new Stopwatch();
            this.MemberName = MemberName;
            this.Count = 0;
            this.TotalTime = 0;
            this.LongestTime = 0;
        }
    }
}
