/*
 * Tests for the tag and link query APIs of a started plug-in, and for the two client caches,
 * TagsApiCache and LinksApiCache, that put those queries to a peer plug-in through the host. The
 * interval tests read the peer's Asked counter to show three things. An answer is reused within
 * the cache interval. A forcing argument, or a changed argument, brings a new request. Once the
 * interval has passed, every query asks again. Thread.Sleep(1200) is what steps past the
 * one-second interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlbeRix.Tests
{
    public class ApiCacheTests : HostTestBase
    {
        [Fact]
        public void TagsApi_AnswersWithPrefixedTagsAndChangeCount()
        {
            var cache = this.Start().DeviceInfoCache;

            var all = cache.GetTagsAndDevicesApi();
            // Element 0 maps each tag, prefixed with '#', to its set of device references, and
            // element 1 is the cache's change count.
            Assert.Equal(new[] { "#Climate", "#Lights" }, ((Dictionary<string, ISet<int>>)all[0]).Keys.OrderBy(k => k));
            Assert.Equal(cache.ChangeCount, all[1]);
            Assert.Equal(new[] { this.Kitchen }, (ISet<int>)cache.GetDevicesForTagApi("#Lights")[0]);
            // Asking for "Climate" without the '#' still finds the sensor, so the lookup accepts
            // tag names without the prefix.
            Assert.Equal(new[] { this.Sensor }, (ISet<int>)cache.GetDevicesForTagApi("Climate")[0]);
            Assert.Equal(new[] { "#Lights" }, (ISet<string>)cache.GetTagsForDeviceApi(this.Kitchen)[0]);
        }

        [Fact]
        public void TagsApiCache_AsksThePeerOncePerInterval()
        {
            var tagsCache = new TagsApiCache(TimeSpan.FromSeconds(1));
            // No peer is running yet, so the existence check fails and the tag query answers null.
            Assert.False(tagsCache.RendarenTagsExists(this.Host));
            Assert.Null(tagsCache.GetTagsAndDevices(this.Host, false, out long changeCount));

            // With a one-minute interval, the "not there" answer is still held after the peer
            // starts. It stays held until a zero maximum age forces a recheck.
            var held = new TagsApiCache(TimeSpan.FromMinutes(1));
            Assert.False(held.RendarenTagsExists(this.Host));
            var peer = this.Start(new PeerPlugin("Rendaren Tags"));
            Assert.False(held.RendarenTagsExists(this.Host));
            Assert.True(held.RendarenTagsExists(this.Host, TimeSpan.Zero));

            // Each of these three different queries reaches the peer once, which brings Asked to
            // 3.
            Assert.Equal(new[] { "#Climate", "#Lights" }, tagsCache.GetTagsAndDevices(this.Host, false, out changeCount).Keys.OrderBy(k => k));
            Assert.Equal(peer.DeviceInfoCache.ChangeCount, changeCount);
            Assert.Equal(new[] { this.Kitchen }, tagsCache.GetDevicesForTag(this.Host, "#Lights", false, out changeCount));
            Assert.Equal(new[] { "#Climate" }, tagsCache.GetTagsForDevice(this.Host, this.Sensor, false, out changeCount));
            Assert.Equal(3, peer.Asked);

            // Repeating the same queries within the interval is served from the cache. Only the
            // call passing true reaches the peer again, which brings Asked to 4.
            tagsCache.GetTagsAndDevices(this.Host, false, out changeCount);
            tagsCache.GetDevicesForTag(this.Host, "#Lights", false, out changeCount);
            tagsCache.GetTagsForDevice(this.Host, this.Sensor, false, out changeCount);
            Assert.Equal(3, peer.Asked);
            tagsCache.GetTagsAndDevices(this.Host, true, out changeCount);
            Assert.Equal(4, peer.Asked);

            Thread.Sleep(1200);
            tagsCache.GetTagsAndDevices(this.Host, false, out changeCount);
            tagsCache.GetDevicesForTag(this.Host, "#Lights", false, out changeCount);
            tagsCache.GetTagsForDevice(this.Host, this.Sensor, false, out changeCount);
            // After the interval, all three queries ask again: 4 + 3 = 7.
            Assert.Equal(7, peer.Asked);
        }

        [Fact]
        public void LinksApiCache_AsksThePeerOncePerInterval()
        {
            var linksCache = new LinksApiCache(TimeSpan.FromSeconds(1));
            Assert.False(linksCache.CpsLinksExists(this.Host));
            // Without a registered links peer, the cross-link query gives null.
            Assert.Null(linksCache.GetCrossLinkedPeers(this.Host, this.Kitchen, true, false));

            var peer = this.Register(new PeerPlugin("Cps Links"));
            Assert.True(linksCache.CpsLinksExists(this.Host, TimeSpan.Zero));
            // The answer is the peer's linked reference (Kitchen + 1000) together with the flag
            // that was passed, and the repeated call below is served from the cache.
            Assert.Equal(new object[] { this.Kitchen + 1000, true }, linksCache.GetCrossLinkedPeers(this.Host, this.Kitchen, true, false));
            linksCache.GetCrossLinkedPeers(this.Host, this.Kitchen, true, false);
            Assert.Equal(1, peer.Asked);
            // Changing the flag is a separate cache entry, so the peer is asked again. The final
            // true argument forces a request even for a cached entry.
            Assert.Equal(new object[] { this.Kitchen + 1000, false }, linksCache.GetCrossLinkedPeers(this.Host, this.Kitchen, false, false));
            Assert.Equal(2, peer.Asked);
            linksCache.GetCrossLinkedPeers(this.Host, this.Kitchen, false, true);
            Assert.Equal(3, peer.Asked);

            Thread.Sleep(1200);
            linksCache.GetCrossLinkedPeers(this.Host, this.Kitchen, true, false);
            Assert.Equal(4, peer.Asked);
        }
    }
}
