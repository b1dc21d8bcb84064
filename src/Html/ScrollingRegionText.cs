/*
 * Keeps a bounded list of time-stamped text lines and renders them as one string. Append adds at
 * the end and trims from the front, and Expire drops lines that are too old from the front.
 * HasChanged records whether the content changed since the last render or Reset. Each method that
 * changes the list, and the render, locks the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeRix.Html
{
    public class ScrollingRegionText
    {
        private List<Tuple<string, DateTime>> textBuffer;

        public int MaximumLines { get; private set; }
        public string Seperator { get; private set; }
        public bool HasChanged { get; private set; }

        public ScrollingRegionText(int maximumLines, string seperator)
        {
            this.MaximumLines = maximumLines;
            this.Seperator = seperator;

            this.textBuffer = new List<Tuple<string, DateTime>>();
            this.HasChanged = false;
        }

        public void Append(string text)
        {
            lock (this.textBuffer)
            {
                this.textBuffer.Add(new Tuple<string, DateTime>(text, DateTime.UtcNow));
                // Trims the oldest entries first. With MaximumLines 3, a fourth Append removes the
                // first line, and with 0 the list is left empty.
                if (this.textBuffer.Count > this.MaximumLines)
                    this.textBuffer.RemoveRange(0, this.textBuffer.Count - this.MaximumLines);
                this.HasChanged = true;
            }
        }

        public void Reset()
        {
            lock (this.textBuffer)
            {
                this.textBuffer.Clear();
                this.HasChanged = false;
            }
        }

        public int Expire(TimeSpan maxAge)
        {
            lock (this.textBuffer)
            {
                // Entries are in append order, so the loop stops at the first one that is young
                // enough. Because of Math.Abs it also removes entries stamped further in the
                // future than maxAge.
                while ((this.textBuffer.Count > 0) && 
                    (Math.Abs((DateTime.UtcNow - this.textBuffer[0].Item2).TotalMilliseconds) > maxAge.TotalMilliseconds))
                {
                    this.textBuffer.RemoveAt(0);
                    this.HasChanged = true;
                }

                return this.textBuffer.Count;
            }
        }

        public string GetTextAndResetHasChanged()
        {
            lock (this.textBuffer)
            {
                this.HasChanged = false;

                var sb = new StringBuilder();
                foreach (var tuple in this.textBuffer)
                    sb.Append(tuple.Item1).Append(this.Seperator);
                return sb.ToString();
            }
        }
    }
}
