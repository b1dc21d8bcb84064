/*
 * Wraps calls to the "Cps Links" plugin made through HomeSeer's PluginAccess. A connection handle
 * is created lazily and rebuilt whenever it reports disconnected. CpsLinksExists limits how often
 * those connection checks run, and GetCrossLinkedPeers keeps each peer list for updateInterval
 * before asking the plugin again.
 */
using HomeSeerAPI;
using System;
using System.Collections.Generic;

namespace AlbeRix
{
    public class LinksApiCache
    {
        private TimeSpan updateInterval;
        private PluginAccess cpsLinks;
        private DateTime lastExistsTime;
        private bool lastExistsResult;
        /// <summary>
        /// Keyed by (deviceRef, applySquelch); each value holds the peer list and the UTC time it
        /// was fetched. Access is guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<Tuple<int, bool>, Tuple<IList<object>, DateTime>> cachedCrossLinkedPeers;

        public LinksApiCache(TimeSpan updateInterval)
        {
            this.updateInterval = updateInterval;
            cachedCrossLinkedPeers = new Dictionary<Tuple<int, bool>, Tuple<IList<object>, DateTime>>();
            lastExistsTime = DateTime.MinValue;
            lastExistsResult = false;
        }

        /// <summary>
        /// Returns false instead of throwing. A failed construction leaves cpsLinks as it was, so
        /// the next call tries again.
        /// </summary>
        private bool Connect(IHSApplication hsApplication)
        {
            try
            {
                if (cpsLinks == null)
                {
                    Console.WriteLine("Attempting to connect to Cps Links");
                    cpsLinks = new PluginAccess(ref hsApplication, "Cps Links", "");
                }
                else if (!cpsLinks.Connected)
                {
                    Console.WriteLine("Attempting to reconnect to Cps Links");
                    cpsLinks = new PluginAccess(ref hsApplication, "Cps Links", "");
                }
                return cpsLinks.Connected;
            }
            catch
            {
                return false;
            }
        }

        public bool CpsLinksExists(IHSApplication hsApplication)
        {
            return CpsLinksExists(hsApplication, this.updateInterval);
        }

        public bool CpsLinksExists(IHSApplication hsApplication, TimeSpan recheckDelay)
        {
            // Because lastExistsTime starts at DateTime.MinValue, the first call connects. With a
            // 30s delay, later calls reuse the stored result until more than 30s have passed.
            if ((DateTime.UtcNow - lastExistsTime) > recheckDelay)
            {
                lastExistsResult = Connect(hsApplication);
                lastExistsTime = DateTime.UtcNow;
            }
            return lastExistsResult;
        }

        public IList<object> GetCrossLinkedPeers(IHSApplication hsApplication, int deviceRef, bool applySquelch, bool forceRefresh)
        {
            // The peer's answer depends on both arguments, so entries are kept per device and
            // applySquelch.
            var key = Tuple.Create(deviceRef, applySquelch);
            if (!forceRefresh)
            {
                lock (cachedCrossLinkedPeers)
                {
                    if (cachedCrossLinkedPeers.ContainsKey(key))
                    {
                        // With a 60s interval, an entry fetched 45s ago is returned and one
                        // fetched 61s ago is removed. Math.Abs also expires entries stamped in the
                        // future by the same gap.
                        if (Math.Abs((DateTime.UtcNow - cachedCrossLinkedPeers[key].Item2).TotalSeconds) < updateInterval.TotalSeconds)
                        {
                            return cachedCrossLinkedPeers[key].Item1;
                        }
                        else
                        {
                            cachedCrossLinkedPeers.Remove(key);
                        }
                    }
                }
            }

            // The plugin call runs outside the lock, so two concurrent misses may both query it,
            // and the later write wins.
            if (!Connect(hsApplication))
            {
                return null;
            }

            try
            {
                var peers = cpsLinks.PluginFunction("GetCrossLinkedPeers", new object[] { deviceRef, applySquelch });
                // A null answer is not cached, so the next call queries the plugin again.
                if (peers == null)
                {
                    return null;
                }

                // If the plugin returns another type, the cast throws and the catch returns null.
                var cachedPeersWithTimestamp = new Tuple<IList<object>, DateTime>((IList<object>)peers, DateTime.UtcNow);
                lock (cachedCrossLinkedPeers)
                {
                    cachedCrossLinkedPeers[key] = cachedPeersWithTimestamp;
                }
                return cachedPeersWithTimestamp.Item1;
            }
            catch
            {
                return null;
            }
        }
    }
}
