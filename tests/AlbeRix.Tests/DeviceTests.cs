/*
 * Tests for a started plug-in's device cache. They cover lookups of devices, parents and children,
 * names built from the location settings, and when values and controls come from the cache or from
 * the host. They also cover status lists and tag controls, graphics found by probing values, and
 * the sharing, saving and loading of the cache. Each test starts a plug-in against the test host
 * of HostTestBase, changes devices or pairs on that host, and checks what the cache answers before
 * and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HomeSeerAPI;
using HomeSeerAPI.VSVGPairs;
using Scheduler.Classes;
using Xunit;

namespace AlbeRix.Tests
{
    public class DeviceLookupTests : HostTestBase
    {
        [Fact]
        public void Lookups_FindDevicesParentsChildrenAndSettings()
        {
            var plugin = this.Start();
            var cache = plugin.DeviceInfoCache;
            // The plug-in is told to ignore the added event for reference 30 before the device
            // appears. As a result, the cache does not hold it (GetDeviceInfo(30) is null) until
            // GetOrAddDevice reads it from the host.
            plugin.CallbackIgnoreDeviceAdded(30);
            this.Host.AddDevice(new DeviceClass { Ref = 30, Name = "Garage", Interface = plugin.Name, Address = "Lights" });

            // Five devices: Lamp, LampPower, LampEnergy, Kitchen and Sensor, without the ignored
            // device 30.
            Assert.Equal(5, cache.Devices.Count);
            Assert.Equal("Lamp", cache.GetParentDeviceInfo(this.LampPower).Name);
            Assert.Equal("[Living] (Lamp) Power", cache.GetDeviceInfo(this.LampPower).DecoratedFullName);
            Assert.Equal("Temperature", cache.GetParentDeviceInfo(this.Sensor).Name);
            Assert.Equal(this.LampEnergy, cache.GetDeviceInfo(this.Lamp).GetChildDevice(cache, "Meter").ReferenceId);
            Assert.Null(cache.GetDeviceInfo(this.Lamp).GetChildDevice(cache, "Sensor"));
            Assert.Null(cache.GetDeviceInfo(30));
            Assert.Equal("Garage", cache.GetOrAddDevice(30).Name);
            // Device 30, whose interface is the plug-in's own name, counts as virtual, and Kitchen
            // does not.
            Assert.True(cache.IsVirtualDevice(30));
            Assert.False(cache.IsVirtualDevice(this.Kitchen));
            // Reference 0 gives null rather than a device.
            Assert.Null(cache.GetOrAddDevice(0));

            var kitchen = cache.GetDeviceInfo(this.Kitchen);
            // Volatile settings are kept per device object. A key that was never put returns the
            // given default, here "none".
            kitchen.VolatileSettingPut("seen", 3);
            Assert.Equal(3, kitchen.VolatileSettingGet("seen"));
            Assert.Equal("none", kitchen.VolatileSettingGet("other", "none"));
        }

        [Theory]
        [InlineData("True", "False", "Ground Living Lamp Power", "[Ground, Living] (Lamp) Power", "Ground, Living")]
        [InlineData("True", "True", "Living Ground Lamp Power", "[Living, Ground] (Lamp) Power", "Living, Ground")]
        [InlineData("False", "True", "Living Lamp Power", "[Living] (Lamp) Power", "Living")]
        public void Names_FollowLocationSettings(string useLocation2, string locationFirst, string fullName, string decorated, string locationName)
        {
            var plugin = this.Start();
            // The settings are written to the host's INI, and ReadSettings makes the cache take
            // them up. In the first row, Location2 "Ground" leads, and with location-first it
            // follows "Living". Without Location2, only "Living" remains.
            this.Host.SaveINISetting("Settings", "bUseLocation2", useLocation2, "");
            this.Host.SaveINISetting("Settings", "bLocationFirst", locationFirst, "");
            plugin.DeviceInfoCache.ReadSettings();

            var power = plugin.DeviceInfoCache.GetDeviceInfo(this.LampPower);
            Assert.Equal(fullName, power.FullName);
            Assert.Equal(decorated, power.DecoratedFullName);
            // The type name is appended in braces after the decorated name.
            Assert.Equal(decorated + " {Switch}", power.DecoratedFullNameAndType);
            Assert.Equal(locationName, power.LocationName);
        }

        [Fact]
        public void Values_ComeFromCacheOnlyWhenAsked()
        {
            // The plug-in is started with trackDeviceValues off, so the cache does not follow
            // value changes.
            var plugin = this.Start(new TestPlugin(NewName(), trackDeviceValues: false));
            var kitchen = plugin.DeviceInfoCache.GetDeviceInfo(this.Kitchen);
            Assert.Equal(0, kitchen.GetValue(this.Host));
            Assert.Equal("", kitchen.GetString(this.Host));
            this.Host.SetDeviceValueByRef(this.Kitchen, 7, true);
            this.Host.SetDeviceString(this.Kitchen, "seven", false);

            // Passing true answers from the cache, which still holds 0 and "". The default call
            // reads the host's new 7 and "seven".
            Assert.Equal(0, kitchen.GetValue(this.Host, true));
            Assert.Equal("", kitchen.GetString(this.Host, true));
            Assert.Equal(7, kitchen.GetValue(this.Host));
            Assert.Equal("seven", kitchen.GetString(this.Host));
        }
    }

    public class ControlTests : HostTestBase
    {
        private static string[] Labels(IEnumerable<HomeSeerAPI.CAPI.CAPIControl> controls) => controls.Select(c => c.Label).ToArray();

        [Fact]
        public void Controls_AnswerFromHomeSeersPairs()
        {
            var plugin = this.Start();
            var controls = plugin.DeviceInfoCache.GetDeviceInfo(this.Kitchen).GetControls(this.Host, TimeSpan.MaxValue);
            // The controls are read with an unlimited maximum age, and Expire(TimeSpan.Zero) makes
            // the next access read the host's pairs.
            controls.Expire(TimeSpan.Zero);

            // The range 1 to 3 appears once as "Dim 1%" among the single-range controls, but is
            // expanded to three entries in AllControls. That gives 5 controls from 3 pairs: Off,
            // On and the range.
            Assert.Equal(new[] { "Off", "On", "Dim 1%" }, Labels(controls.SingleRangeControls));
            Assert.Equal(5, controls.ControlCount);
            Assert.Equal(new[] { "Off", "On", "Dim 1%", "Dim 2%", "Dim 3%" }, Labels(controls.AllControls));
            Assert.Equal(5, controls.ControlCount);
            Assert.Equal(3, controls.PairCount);
            // Value 100 matches On, and 2 lies inside the range, so it is a single-range entry.
            // Value 50 matches nothing, which gives null, or an empty status text.
            Assert.Equal("On", controls.ControlForValue(100).Label);
            Assert.True(controls.ControlForValue(2).SingleRangeEntry);
            Assert.Null(controls.ControlForValue(50));
            Assert.Equal(1, controls.StatusPairForValue(2, ePairStatusControl.Status).RangeStart);
            Assert.Null(controls.StatusPairForValue(50, ePairStatusControl.Status));
            Assert.Equal("Dim 2%", controls.StatusForValue(2, ePairStatusControl.Status));
            Assert.Equal("", controls.StatusForValue(50, ePairStatusControl.Status));

            // After the host clears its pairs, the cached 3 pairs remain until
            // Expire(TimeSpan.Zero) makes the next read see none.
            this.Host.DeviceVSP_ClearAll(this.Kitchen, true);
            Assert.Equal(3, controls.StatusPairs.Count);
            controls.Expire(TimeSpan.Zero);
            Assert.Empty(controls.StatusPairs);
            Assert.Empty(controls.AllControls);
        }

        [Theory]
        [InlineData(ReadControlsEnum.PreRead, 1)]
        [InlineData(ReadControlsEnum.LazyRead, 0)]
        [InlineData(ReadControlsEnum.OnDemmand, 0)]
        public void Controls_OnlyPreReadKeepsWhatWasReadAtStart(ReadControlsEnum readControls, int pairsSeenAfterHomeSeerDropsThem)
        {
            // A pair is put on Lamp before the plug-in starts. Lazy reading is waited out until
            // the LoadingControlsComplete status appears, and then the host drops the pair. Only
            // PreRead still shows the 1 pair read at start.
            this.Host.DeviceVSP_AddPair(this.Lamp, new VSPair(ePairStatusControl.Both) { Value = 1, Status = "Up" });
            var plugin = this.Start(new TestPlugin(NewName(), readControls: readControls));
            if (readControls == ReadControlsEnum.LazyRead)
                WaitUntil(() => plugin.Statuses.Any(s => s.Item1 == ReadDevicesStatusEnum.LoadingControlsComplete));
            this.Host.DeviceVSP_ClearAll(this.Lamp, true);

            var controls = plugin.DeviceInfoCache.GetDeviceInfo(this.Lamp).GetControls(this.Host, TimeSpan.MaxValue);
            Assert.Equal(pairsSeenAfterHomeSeerDropsThem, controls.StatusPairs.Count);
        }

        [Fact]
        public void StatusList_And_TagControls_PutOffOnFirstThenNumbers()
        {
            // The sensor gets one status-only pair, "Auto" at value 5.
            this.Host.DeviceVSP_AddPair(this.Sensor, new VSPair(ePairStatusControl.Status) { Value = 5, Status = "Auto" });
            var plugin = this.Start();
            var cache = plugin.DeviceInfoCache;

            var list = cache.BuildStatusListForDevices(new HashSet<int> { this.Kitchen, this.Sensor }, TimeSpan.Zero);
            // Off and On lead the combined list. "Auto" comes next, ahead of the Dim entries, and
            // an empty device set gives an empty list.
            Assert.Equal(new[] { "Off", "On", "Auto", "Dim 1%", "Dim 2%", "Dim 3%" }, list.Select(p => p.Key));
            Assert.Empty(cache.BuildStatusListForDevices(new HashSet<int>(), TimeSpan.Zero));
            // The sensor's pair is swapped on the host, and the zero maximum age makes the list
            // read "Eco" instead of the earlier "Auto".
            this.Host.DeviceVSP_ClearAll(this.Sensor, true);
            this.Host.DeviceVSP_AddPair(this.Sensor, new VSPair(ePairStatusControl.Status) { Value = 5, Status = "Eco" });
            Assert.Equal("Eco", cache.BuildStatusListForDevices(new HashSet<int> { this.Sensor }, TimeSpan.Zero).Single().Key);
            // With false, the tag's controls list every dim step. With true, the range appears
            // once as "Dim 1%". Climate, whose only pairs are status pairs, gives none.
            Assert.Equal(new[] { "Off", "On", "Dim 1%", "Dim 2%", "Dim 3%" }, cache.GetControlsForTag("Lights", false).Select(p => p.Key));
            Assert.Equal(new[] { "Off", "On", "Dim 1%" }, cache.GetControlsForTag("Lights", true).Select(p => p.Key));
            Assert.Empty(cache.GetControlsForTag("Climate", true));
            Assert.Equal(new[] { "#Lights" }, cache.TagsWithTriggerControls.AllKeys);
            Assert.Equal(new[] { "#Lights" }, cache.TagsWithActionControls.AllKeys);
        }

        [Fact]
        public void Graphics_AreFoundByProbingValues()
        {
            var plugin = this.Start();
            // Three graphics pairs: a value at 0, a range from 1 to 99, and a value at 1050.
            this.Host.DeviceVGP_AddPair(this.Kitchen, new VGPair { Value = 0, Graphic = "off.png" });
            this.Host.DeviceVGP_AddPair(this.Kitchen, new VGPair { PairType = VSVGPairType.Range, RangeStart = 1, RangeEnd = 99, Graphic = "dim.png" });
            this.Host.DeviceVGP_AddPair(this.Kitchen, new VGPair { Value = 1050, Graphic = "far.png" });

            // All three graphics are found in order, so probing reaches value 1050.
            Assert.True(plugin.DeviceInfoCache.GetDeviceInfo(this.Kitchen).GetDeviceGraphics(plugin, out var pairs));
            Assert.Equal(new[] { "off.png", "dim.png", "far.png" }, pairs.Select(p => p.Value));
            // A device without graphics still gives true, with null pairs.
            Assert.True(plugin.DeviceInfoCache.GetDeviceInfo(this.Sensor).GetDeviceGraphics(plugin, out pairs));
            Assert.Null(pairs);
            // A graphic at value 99999 is not found by probing, so the call gives false.
            this.Host.DeviceVGP_AddPair(this.Sensor, new VGPair { Value = 99999, Graphic = "lost.png" });
            Assert.False(plugin.DeviceInfoCache.GetDeviceInfo(this.Sensor).GetDeviceGraphics(plugin, out pairs));
        }
    }

    public class CacheAndPeerTests : HostTestBase
    {
        [Fact]
        public void Peer_AnswersWithItsCache_AndAStartClonesIt()
        {
            var peer = this.Start(new PeerPlugin("Rendaren Tags"));
            // The answer is a list. Element 3 is true, and element 4 is the cache file's path
            // under Data/RendarenTags.
            var answer = peer.PluginFunction("GetDeviceInfoCache", new object[] { 3L, 20190122000001L, (int)ReadControlsEnum.OnDemmand, (int)ReadDevicesEnum.PreRead, false });
            Assert.Equal(true, ((IList<object>)answer)[3]);
            Assert.Equal(Path.Combine("Data", "RendarenTags", DeviceInfoCache.CacheFileName), ((IList<object>)answer)[4]);
            // The list from GetDeviceInfoCache has 2 entries when the first argument is 3, and 1
            // entry when it is 4.
            Assert.Equal(2, peer.GetDeviceInfoCache(3, 1, 0).Count);
            Assert.Single(peer.GetDeviceInfoCache(4, 1, 0));

            // Starting a second plug-in while the peer runs takes over the peer's state. This is
            // logged and yields the peer's tags and all 5 devices.
            var plugin = this.Start(new TestPlugin(NewName()));

            Assert.Contains(plugin.Name + ": Successfully transfered state from Rendaren Tags to accelerate startup", this.Host.Log);
            Assert.Equal(new[] { this.Kitchen }, plugin.DeviceInfoCache.GetDevicesForTag("Lights"));
            Assert.Equal(5, plugin.DeviceInfoCache.Devices.Count);
        }

        [Fact]
        public void Cache_SavesAndLoadsByTrust()
        {
            var plugin = this.Start();
            var cache = plugin.DeviceInfoCache;
            // Saving succeeds, and a save asked for with a five-minute age right afterwards gives
            // false.
            Assert.True(cache.SaveToCache(true));
            Assert.False(cache.SaveToCache(TimeSpan.FromMinutes(5)));

            // The trust found on loading depends on the two flags: both true gives FullTrust,
            // false then true gives PartialTrust, and both false gives Untrusted.
            Assert.Equal(CacheStateEnum.FullTrust, cache.LoadFromCache(this.Host, true, true));
            Assert.Equal(CacheStateEnum.PartialTrust, cache.LoadFromCache(this.Host, false, true));
            Assert.Equal(CacheStateEnum.Untrusted, cache.LoadFromCache(this.Host, false, false));

            // HomeSeer fails on the third device: what was read so far neither replaces the cache nor is saved.
            var devices = new FailingDevices();
            // Only Lamp, LampPower and Kitchen are handed over, and reading index 2 throws.
            devices.AddRange(new[] { this.Lamp, this.LampPower, this.Kitchen }.Select(r => (DeviceClass)this.Host.GetDeviceByRef(r)));
            byte[] saved = File.ReadAllBytes(CacheFile(plugin));
            // The failed read leaves the cache at 5 devices, and the file's bytes stay exactly as
            // saved.
            cache.ReadDevices(CancellationToken.None, null, ReadDevicesEnum.PreRead, new clsDeviceEnumeration(devices));
            Assert.Equal(5, cache.Devices.Count);
            Assert.Equal(saved, File.ReadAllBytes(CacheFile(plugin)));
            // With the disk cache off, saving gives false and loading gives Unknown.
            cache.EnableDiskCache = false;
            Assert.False(cache.SaveToCache());
            Assert.Equal(CacheStateEnum.Unknown, cache.LoadFromCache(this.Host, false, true));
        }

        /// <summary>Devices that HomeSeer fails to hand out from the third on.</summary>
        private class FailingDevices : List<DeviceClass>, IList<DeviceClass>
        {
            /// <summary>
            /// Only reads through the IList interface throw, as the enumeration's reads do. The
            /// inner this[index] binds to List's own indexer, so it does not recurse. Indexes 0 and
            /// 1 pass, and index 2 throws while Count is still 3.
            /// </summary>
            DeviceClass IList<DeviceClass>.this[int index]
            {
                get { return index < 2 ? this[index] : throw new InvalidOperationException("device read failed"); }
                set { this[index] = value; }
            }
        }
    }
}
