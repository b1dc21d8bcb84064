/*
 * Fetches tag data from the "Rendaren Tags" plugin through HomeSeer's PluginAccess and reuses each
 * reply for a set time. There are three lookups: every tag with its device refs, the devices for
 * one tag, and the tags for one device. Each lookup first checks its cache under a lock. On a miss
 * or a forced refresh it connects, calls the plugin function, stores the reply with a UTC time
 * stamp and unpacks it. A reply is read as a list whose element 0 is the collection and element 1
 * a long change count. Connection checks are remembered separately by RendarenTagsExists.
 */
namespace AlbeRix
{
    using System;
    using System.Collections.Generic;
    using HomeSeerAPI;

    public class TagsApiCache
    {
        #region /* Pri members */

        // How long to re-use the last tags lists results before getting a new list
        private TimeSpan updateInterval;

        // Access to Rendaren Tags plugin
        private PluginAccess rendarenTags;

        // Remember the last connected time
        private DateTime lastExistsTime;
        /// <summary>
        /// Result of the last Connect call, returned until the recheck delay has passed since
        /// lastExistsTime.
        /// </summary>
        private bool lastExistsResult;

        /// <summary>
        /// Item1 is the plugin's reply list and Item2 the UTC time it was stored; this stays null
        /// until the first successful fetch.
        /// </summary>
        private Tuple<IList<object>, DateTime> cachedGetTagsAndDevices;
        /// <summary>
        /// Keyed by tag and by device ref; entries are only ever overwritten, never removed.
        /// </summary>
        private Dictionary<string, Tuple<IList<object>, DateTime>> cachedGetDevicesForTag;
        private Dictionary<int, Tuple<IList<object>, DateTime>> cachedTagsForDevice;

        #endregion

        /// <summary>
        /// The interval is used both as the cache lifetime and as the default recheck delay for
        /// RendarenTagsExists.
        /// </summary>
        public TagsApiCache(TimeSpan updateInterval)
        {
            this.updateInterval = updateInterval;
            this.cachedGetDevicesForTag = new Dictionary<string, Tuple<IList<object>, DateTime>>();
            this.cachedTagsForDevice = new Dictionary<int, Tuple<IList<object>, DateTime>>();

            // UtcNow minus MinValue exceeds any realistic delay, so the first existence check
            // always connects.
            this.lastExistsTime = DateTime.MinValue;
            this.lastExistsResult = false;
        }

        /// <summary>
        /// Connect to Rendaren Tags
        /// </summary>
        private bool Connect(IHSApplication hsApplication)
        {
            try
            {
                // A new PluginAccess is created when there is none or the existing one reports it
                // is not connected; otherwise the current one is reused. Any exception makes
                // Connect return false.
                if (this.rendarenTags == null)
                {
                    Console.WriteLine("Attempting to connect to Rendaren Tags");
                    this.rendarenTags = new PluginAccess(ref hsApplication, "Rendaren Tags", "");
                }
                else if (!this.rendarenTags.Connected)
                {
                    Console.WriteLine("Attempting to reconnect to Rendaren Tags");
                    this.rendarenTags = new PluginAccess(ref hsApplication, "Rendaren Tags", "");
                }

                return this.rendarenTags.Connected;
            }
            catch
            {
            }

            return false;
        }

        public bool RendarenTagsExists(IHSApplication hsApplication)
        {
            return RendarenTagsExists(hsApplication, this.updateInterval);
        }

        public bool RendarenTagsExists(IHSApplication hsApplication, TimeSpan recheckDelay)
        {
            // Example: with a 30 s delay, every call within 30 s of the last check returns the
            // stored result without calling Connect, even if that result was false.
            if (DateTime.UtcNow - this.lastExistsTime > recheckDelay)
            {
                this.lastExistsResult = Connect(hsApplication);
                // The stamp is taken after Connect returns, so a slow connect counts from its end.
                this.lastExistsTime = DateTime.UtcNow;
            }

            return this.lastExistsResult;
        }

        /// <returns>Null or Dictionary of tags and set of device refs</returns>
        public Dictionary<string, ISet<int>> GetTagsAndDevices(IHSApplication hsApplication, bool forceRefresh, out long ChangeCount)
        {
            // ChangeCount stays 0 whenever null is returned.
            ChangeCount = 0;
            // The lock covers only the cache read; the plugin call runs outside it, so concurrent
            // misses may each call the plugin.
            lock (this)
            {
                if (this.cachedGetTagsAndDevices != null && !forceRefresh)
                {
                    // Age is measured as an absolute difference. Example: with a 60 s interval, an
                    // entry stored 45 s ago is a hit and one stored 75 s ago is refetched.
                    if (Math.Abs((DateTime.UtcNow - this.cachedGetTagsAndDevices.Item2).TotalSeconds) < this.updateInterval.TotalSeconds)
                    {
                        ChangeCount = (long)this.cachedGetTagsAndDevices.Item1[1];
                        return (Dictionary<string, ISet<int>>)this.cachedGetTagsAndDevices.Item1[0];
                    }
                }
            }

            if (!Connect(hsApplication))
            {
                return null;
            }

            try
            {
                var result = rendarenTags.PluginFunction("GetTagsAndDevices", null);
                if (result == null)
                {
                    // A null reply is not cached, so the next call tries the plugin again.
                    return null;
                }

                // The shared entry is replaced under the lock, and the count and dictionary below
                // are read from this reply, so another caller's reply cannot mix in.
                var tagsResult = new Tuple<IList<object>, DateTime>((IList<object>)result, DateTime.UtcNow);
                lock (this)
                {
                    this.cachedGetTagsAndDevices = tagsResult;
                }

                // The casts are inside the try, so a reply of another shape yields null instead of
                // throwing.
                ChangeCount = (long)tagsResult.Item1[1];
                return (Dictionary<string, ISet<int>>)tagsResult.Item1[0];
            }
            catch
            {
            }

            return null;
        }

        public ISet<int> GetDevicesForTag(IHSApplication hsApplication, string tag, bool forceRefresh, out long ChangeCount)
        {
            ChangeCount = 0;
            // Each per-key dictionary has its own lock, separate from lock(this) used for the
            // all-tags entry.
            lock (this.cachedGetDevicesForTag)
            {
                // A null tag makes the dictionary throw ArgumentNullException here, outside the
                // try.
                if (this.cachedGetDevicesForTag.ContainsKey(tag) && !forceRefresh)
                {
                    if (Math.Abs((DateTime.UtcNow - this.cachedGetDevicesForTag[tag].Item2).TotalSeconds) < this.updateInterval.TotalSeconds)
                    {
                        var tagStuff = this.cachedGetDevicesForTag[tag];
                        ChangeCount = (long)tagStuff.Item1[1];
                        return (ISet<int>)tagStuff.Item1[0];
                    }
                }
            }

            if (!Connect(hsApplication))
            {
                return null;
            }

            try
            {
                // The tag is passed as the only argument to the plugin function.
                var result = rendarenTags.PluginFunction("GetDevicesForTag", new object[] { tag });
                if (result == null)
                {
                    return null;
                }

                var tagResult = new Tuple<IList<object>, DateTime>((IList<object>)result, DateTime.UtcNow);

                lock (this.cachedGetDevicesForTag)
                {
                    // Replaces any older entry for the same tag along with its time stamp.
                    this.cachedGetDevicesForTag[tag] = tagResult;
                }

                ChangeCount = (long)tagResult.Item1[1];
                return (ISet<int>)tagResult.Item1[0];
            }
            catch
            {
            }

            return null;

        }

        /// <summary>
        /// Follows the same cache-then-fetch path as GetDevicesForTag, keyed by device ref, with
        /// element 0 of the reply being a set of tag strings.
        /// </summary>
        public ISet<string> GetTagsForDevice(IHSApplication hsApplication, int deviceRef, bool forceRefresh, out long ChangeCount)
        {
            ChangeCount = 0;

            lock (this.cachedTagsForDevice)
            {
                if (this.cachedTagsForDevice.ContainsKey(deviceRef) && !forceRefresh)
                {
                    if (Math.Abs((DateTime.UtcNow - this.cachedTagsForDevice[deviceRef].Item2).TotalSeconds) < this.updateInterval.TotalSeconds)
                    {
                        var deviceStuff = this.cachedTagsForDevice[deviceRef];
                        ChangeCount = (long)deviceStuff.Item1[1];
                        return (ISet<string>)deviceStuff.Item1[0];
                    }
                }
            }

            if (!Connect(hsApplication))
            {
                return null;
            }

            try
            {
                var result = rendarenTags.PluginFunction("GetTagsForDevice", new object[] { deviceRef });
                if (result == null)
                {
                    return null;
                }

                var deviceResult = new Tuple<IList<object>, DateTime>((IList<object>)result, DateTime.UtcNow);

                lock (this.cachedTagsForDevice)
                {
                    this.cachedTagsForDevice[deviceRef] = deviceResult;
                }
                // Both values come from this call's own reply rather than the shared dictionary,
                // so a concurrent update cannot mix in.
                ChangeCount = (long)deviceResult.Item1[1];
                return (ISet<string>)deviceResult.Item1[0];
            }
            catch
            {
            }

            return null;

        }

    }
}
