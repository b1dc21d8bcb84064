/*
 * Starts plugins against the test host and checks start-up, event dispatch, the background event
 * queue, timers, shutdown and naming. Start reads settings, tags and rules from INI files. It then
 * takes devices either from a cache file saved at shutdown or by reading the host, and records
 * read statuses. Host events pass through HSEvent into handler overrides, which the test plugin
 * records as call strings. Device changes also update the DeviceInfoCache and re-apply tag rules.
 * Shutdown saves the cache, clears it and stops further events. Links are unregistered only when
 * the host itself keeps running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HomeSeerAPI;
using HomeSeerAPI.Enums;
using Scheduler.Classes;
using Xunit;

namespace AlbeRix.Tests
{
    public class StartTests : HostTestBase
    {
        [Fact]
        public void Start_LoadsRulesAndSettingsReadsDevicesThenInitializes()
        {
            var plugin = new TestPlugin(NewName());
            // Only the line naming this plugin matters; the test expects start-up to delete the
            // file, while an override for another plugin is left in place.
            File.WriteAllLines("updater_override.txt", new[] { "other", plugin.Name + " 1.0" });
            // Saved to the host's default INI file, which the plugin reads for its location label.
            this.Host.SaveINISetting("Settings", "gLocLabel", "Room", "");
            this.Host.SaveINISetting("Tags", "Tag1", "Sensors", plugin.IniFileName());
            // One Exact, non-negated rule tagging devices whose type is "Sensor".
            this.Host.SaveINISetting("Rules", "Tag1_Rule_1_1", "DeviceType,Exact,False,Sensor", plugin.IniFileName());
            // Before start nothing has been read.
            Assert.Equal("Read 0 devices.", plugin.InterfaceStatus().sStatus);

            this.Start(plugin);

            Assert.False(File.Exists("updater_override.txt"));
            Assert.Equal("Room", plugin.DeviceInfoCache.Location1Label);
            // The first status shows devices were read from the host, because no cache existed.
            Assert.Equal(ReadDevicesStatusEnum.EnumeratingDevices, plugin.Statuses[0].Item1);
            // Each device read is reported as "[location] name {type}".
            Assert.Contains(plugin.Statuses, s => s.Item2 == "[Bedroom] Temperature {Sensor}");
            Assert.Equal(new[] { this.Sensor }, plugin.DeviceInfoCache.GetDevicesForTag("Sensors"));
            Assert.Equal(new[] { this.Kitchen }, plugin.DeviceInfoCache.GetDevicesForTag("Lights"));
            Assert.True(this.Host.IsRegisteredFor(HSEvent.VALUE_CHANGE, plugin.Name));
            var status = plugin.InterfaceStatus();
            // After initialization the test plugin reports an unlicensed warning.
            Assert.Equal(IPlugInAPI.enumInterfaceStatus.WARNING, status.intStatus);
            Assert.Equal("Not Licensed", status.sStatus);
        }

        [Fact]
        public void Start_UpdaterOverrideOfAnotherPluginStays()
        {
            File.WriteAllLines("updater_override.txt", new[] { "Another Plugin 1.0" });
            this.Start();
            Assert.True(File.Exists("updater_override.txt"));
            File.Delete("updater_override.txt");
        }

        /// <summary>
        /// ShuttingDown is set only for the ShutdownIO call and reset afterwards so the next start
        /// sees a running host. Returning the name lets a fresh plugin with that name find the same
        /// cache file.
        /// </summary>
        private string SaveCache(bool hostShuttingDown)
        {
            var first = this.Start();
            this.Host.ShuttingDown = hostShuttingDown;
            first.ShutdownIO();
            this.Host.ShuttingDown = false;
            Assert.True(File.Exists(CacheFile(first)));
            return first.Name;
        }

        [Fact]
        public void Start_WithMatchingCache_InitializesAtOnceThenRereadsInBackground()
        {
            // With a cache whose device count matches, the first status is already complete and
            // all five devices are present. A background re-read then reports each device again.
            var plugin = this.Start(new TestPlugin(this.SaveCache(false)));

            Assert.Equal(ReadDevicesStatusEnum.EnumerationComplete, plugin.Statuses[0].Item1);
            Assert.Equal(5, plugin.DeviceInfoCache.Devices.Count);
            WaitUntil(() => plugin.BackgroundStatuses.Any(s => s.Item1 == ReadDevicesStatusEnum.EnumerationComplete));
            Assert.Contains(plugin.BackgroundStatuses, s => s.Item2 == "[Kitchen] Kitchen Light {Dimmer}");
        }

        [Fact]
        public void Start_AfterHomeSeerShutdown_TrustsCacheFully()
        {
            string name = this.SaveCache(true);
            // A cache saved while the host was shutting down, read while the host is starting, is
            // trusted fully: the background pass reports no device lines and names come from the
            // cache.
            this.Host.IsStarting = true;
            var plugin = this.Start(new TestPlugin(name));

            Assert.Equal(ReadDevicesStatusEnum.EnumerationComplete, plugin.Statuses[0].Item1);
            WaitUntil(() => plugin.BackgroundStatuses.Any(s => s.Item1 == ReadDevicesStatusEnum.EnumerationComplete));
            Assert.All(plugin.BackgroundStatuses, s => Assert.Null(s.Item2));
            Assert.Equal("Temperature", plugin.DeviceInfoCache.GetDeviceInfo(this.Sensor).Name);
        }

        [Fact]
        public void Start_WhenDeviceCountChanged_DropsCacheAndRereads()
        {
            string name = this.SaveCache(false);
            // One extra device makes the count differ from the cache, so the start reads from the
            // host again and includes the new device.
            int added = this.Host.AddDevice(new DeviceClass { Name = "Porch" });

            var plugin = this.Start(new TestPlugin(name));

            Assert.Equal(ReadDevicesStatusEnum.EnumeratingDevices, plugin.Statuses[0].Item1);
            Assert.NotNull(plugin.DeviceInfoCache.GetDeviceInfo(added));
        }
    }

    public class EventTests : HostTestBase
    {
        [Fact]
        public void Events_UpdateCacheAndReachHandlers()
        {
            var plugin = this.Start();
            // Registering for LOG lets the WriteLog call below reach the plugin.
            this.Host.RegisterEventCB(HSEvent.LOG, plugin.Name, "");

            // Setting the same value twice gives a ValueChange from 0 to 100 and then a ValueSet
            // from 100 to 100.
            this.Host.SetDeviceValueByRef(this.Kitchen, 100, true);
            this.Host.SetDeviceValueByRef(this.Kitchen, 100, true);
            this.Host.SetDeviceString(this.Sensor, "21 C", false);
            int porch = this.Host.AddDevice(new DeviceClass { Name = "Porch", UserNote = "#Lights" });
            this.Host.ChangeDevice(this.Sensor, d => d.Name = "Thermometer", "Name");
            this.Host.RemoveDevice(this.Lamp);
            // As the expected calls here and in EventChange_MapsDetails show, the second element
            // picks event (1) or group (2). The fifth picks added (1), deleted (2) or changed (3),
            // and the fourth is the reference.
            this.Host.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { 16, 1, "", 7, 1, "" });
            this.Host.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { 16, 2, "", 8, 3, "" });
            this.Host.RaiseEvent(HSEvent.SETUP_CHANGE, new object[] { 32 });
            this.Host.WriteLog("Other", "hello");

            Assert.Equal(new[]
            {
                "ValueChange " + this.Kitchen + " 0>100", "ValueSet " + this.Kitchen + " 100>100", "StringChange " + this.Sensor + " 21 C",
                "DeviceAdded " + porch, "DeviceModified " + this.Sensor + " Name", "DeviceDeleted " + this.Lamp,
                "EventAdded 7", "GroupChange 8", "SetupChange", "Log hello"
            }, plugin.CallsSnapshot());
            var cache = plugin.DeviceInfoCache;
            Assert.Equal(100, cache.GetDeviceInfo(this.Kitchen).GetValue(null, true));
            Assert.Equal("21 C", cache.GetDeviceInfo(this.Sensor).GetString(null, true));
            Assert.Equal(new[] { this.Kitchen, porch }, cache.GetDevicesForTag("Lights").OrderBy(d => d));
            // FullName joins the location and the new name.
            Assert.Equal("Bedroom Thermometer", cache.GetDeviceInfo(this.Sensor).FullName);
            Assert.Null(cache.GetDeviceInfo(this.Lamp));
        }

        /// <summary>
        /// A change is reported only for fields that really changed. Renaming to the current name
        /// reports nothing, and "Location,Name" reports only Name. An unrecognized detail leads to
        /// a report of Name, Image and ImageLarge.
        /// </summary>
        [Theory]
        [InlineData("Name", "DeviceModified {0} Name", "Thermometer")]
        [InlineData("Name", null, "Temperature")]
        [InlineData("Location,Name", "DeviceModified {0} Name", "Thermometer")]
        [InlineData("Unheard_Of", "DeviceModified {0} Name, Image, ImageLarge", "Thermometer")]
        public void DeviceChange_ReportsOnlyRealChanges(string details, string expected, string newName)
        {
            var plugin = this.Start();
            this.Host.ChangeDevice(this.Sensor, d => d.Name = newName, details.Split(','));
            Assert.Equal(expected == null ? new string[0] : new[] { string.Format(expected, this.Sensor) }, plugin.CallsSnapshot());
        }

        [Fact]
        public void DeviceChange_OfNoteTags_ReachesOnTagsChanged()
        {
            var plugin = new TestPlugin(NewName());
            this.Host.SaveINISetting("Tags", "Tag1", "Heaters", plugin.IniFileName());
            this.Host.SaveINISetting("Rules", "Tag1_Rule_1_1", "DeviceType,Exact,False,Heater", plugin.IniFileName());
            this.Start(plugin);
            // A note change that alters the tags reports TagsChanged first, then a modification
            // listing both UserNote and Tags.
            this.Host.ChangeDevice(this.Sensor, d => d.UserNote = "#Climate #Lights", "UserNote");
            Assert.Equal(new[] { "TagsChanged " + this.Sensor + " Climate,Lights", "DeviceModified " + this.Sensor + " UserNote, Tags" }, plugin.CallsSnapshot());
            Assert.Contains(this.Sensor, plugin.DeviceInfoCache.GetDevicesForTag("Lights"));

            // A type change re-runs the rules, so the sensor joins the Heaters tag and its
            // decorated name shows the new type.
            this.Host.ChangeDevice(this.Sensor, d => d.DeviceTypeString = "Heater", "Dev_Type_String");
            Assert.Equal(new[] { this.Sensor }, plugin.DeviceInfoCache.GetDevicesForTag("Heaters"));
            Assert.Equal("[Bedroom] Temperature {Heater}", plugin.DeviceInfoCache.GetDeviceInfo(this.Sensor).DecoratedFullNameAndType);
        }

        /// <summary>
        /// Without a cache nothing can be compared, so each detail name maps straight to a flag,
        /// with Unknown for names that have no flag.
        /// </summary>
        [Theory]
        [InlineData("Status_Support", "StatusSupport")]
        [InlineData("Status_Support,AdditionalDisplayData", "StatusSupport, AdditonalDisplayData")]
        [InlineData("Status_Support,Name", "StatusSupport, Unknown")]
        public void DeviceChange_WithoutCache_MapsKnownDetails(string details, string expected)
        {
            var plugin = this.Start();
            plugin.DropCache();
            this.Host.ChangeDevice(this.Sensor, d => { }, details.Split(','));
            Assert.Equal(new[] { "DeviceModified " + this.Sensor + " " + expected }, plugin.CallsSnapshot());
        }

        /// <summary>
        /// Details are a comma list mapped to flags and printed in a fixed order whatever their
        /// order in the list; an empty list maps to Unknown.
        /// </summary>
        [Theory]
        [InlineData("Event Action Added,Event Trigger Removed", "TriggerRemoved, ActionAdded")]
        [InlineData("Event Action Removed,Event Trigger Added", "TriggerAdded, ActionRemoved")]
        [InlineData("Event Action Added,Renamed", "ActionAdded, Unknown")]
        [InlineData("", "Unknown")]
        public void EventChange_MapsDetails(string details, string expected)
        {
            var plugin = this.Start();
            this.Host.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { 16, 1, "", 5, 3, details });
            this.Host.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { 16, 1, "", 5, 2, "" });
            this.Host.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { 16, 2, "", 6, 1, "" });
            this.Host.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { 16, 2, "", 6, 2, "" });
            Assert.Equal(new[] { "EventChange 5 " + expected, "EventDeleted 5", "GroupAdded 6", "GroupDeleted 6" }, plugin.CallsSnapshot());
        }

        [Fact]
        public void CallbackIgnore_SkipsOneAddAndOneDelete()
        {
            var plugin = this.Start();
            // Each ignore call skips exactly one callback. Neither the add of ref 20 nor the
            // delete of the sensor reaches a handler or the cache, while the Kitchen delete still
            // does.
            plugin.CallbackIgnoreDeviceAdded(20);
            this.Host.AddDevice(new DeviceClass { Ref = 20, Name = "Own" });
            plugin.CallbackIgnoreDeviceDeleted(this.Sensor);
            this.Host.RemoveDevice(this.Sensor);
            this.Host.RemoveDevice(this.Kitchen);

            Assert.Equal(new[] { "DeviceDeleted " + this.Kitchen }, plugin.CallsSnapshot());
            Assert.Null(plugin.DeviceInfoCache.GetDeviceInfo(20));
            Assert.NotNull(plugin.DeviceInfoCache.GetDeviceInfo(this.Sensor));
        }

        [Fact]
        public void Events_AfterShutdownAreDropped()
        {
            var plugin = this.Start();
            plugin.ShutdownIO();
            // After ShutdownIO even a direct HSEvent call reaches no handler.
            plugin.HSEvent(HSEvent.SETUP_CHANGE, new object[] { 32 });
            Assert.Empty(plugin.CallsSnapshot());
        }

        /// <summary>Overrides only OnDeviceValueChange and OnUserEvent, which holds the background thread.</summary>
        private class BarePlugin : AlbeRixPluginBase
        {
            /// <summary>
            /// Busy is set once the user event handler has started, and Gate holds that handler
            /// until the test releases it. The 10-second waits bound a hang.
            /// </summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Busy = new ManualResetEventSlim();

            public BarePlugin() : base("#", ReadDevicesEnum.PreRead, ReadControlsEnum.OnDemmand, true) { }

            protected override string GetName() => "Bare Plugin";

            public int Queued => this.BackgroundEventQueue.Count;

            public void Queue(int typeId) => this.QueueBackgroundEvent(typeId);

            protected override void OnDeviceValueChange(int deviceRef, double oldValue, double newValue)
            {
            }

            protected override void OnUserEvent(int typeId, int deviceOrEventRef, object value1, object value2)
            {
                this.Busy.Set();
                this.Gate.Wait(10000);
            }
        }

        [Fact]
        public void Handlers_NotOverridden_AreNotQueued()
        {
            // The queued user event occupies the background thread, so later events stay counted
            // in the queue.
            var plugin = this.Start(new BarePlugin());
            plugin.Queue(1);
            plugin.Busy.Wait(10000);

            // 0 to 0 is a value set, whose handler BarePlugin does not override, so it is not
            // queued. 0 to 5 is a value change, which is queued, leaving exactly one queued event.
            this.Host.SetDeviceValueByRef(this.Kitchen, 0, true);
            this.Host.SetDeviceValueByRef(this.Kitchen, 5, true);

            Assert.Equal(1, plugin.Queued);
            // Releases the handler so the background thread can finish.
            plugin.Gate.Set();
        }
    }

    public class BackgroundAndTimerTests : HostTestBase
    {
        [Fact]
        public void BackgroundEvents_RunInOrderOnOneThread()
        {
            // True turns on background events, so handlers run off the calling thread in the order
            // they were queued.
            var plugin = this.Start(true);
            this.Host.SetDeviceValueByRef(this.Kitchen, 100, true);
            this.Host.SetDeviceString(this.Kitchen, "bright", false);
            plugin.Queue(42, this.Sensor, "a", 3);

            WaitUntil(() => plugin.CallsSnapshot().Length == 3);
            Assert.Equal(new[] { "ValueChange " + this.Kitchen + " 0>100", "StringChange " + this.Kitchen + " bright", "UserEvent 42 " + this.Sensor + " a 3" }, plugin.CallsSnapshot());
            Assert.Single(plugin.HandlerThreads.Distinct());
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, plugin.HandlerThreads[0]);
        }

        [Fact]
        public void Timers_FireEveryNthSecondUntilDisabledOrRemoved()
        {
            var plugin = this.Register(new TestPlugin(NewName()));
            int everyOne = 0;
            var twoSawOne = new List<int>();
            // A frequency of 0 is stored as 1, meaning every second.
            var one = plugin.AddTimer(0, o => Interlocked.Increment(ref everyOne));
            Assert.Equal(1, one.Frequency);
            WaitUntil(() => everyOne >= 1);

            // The first callback fires every second, so it counts the seconds the second one sees.
            var two = plugin.AddTimer(2, o => twoSawOne.Add(everyOne));
            WaitUntil(() => twoSawOne.Count >= 2);

            one.Enabled = false;
            two.Enabled = false;
            int stoppedAt = everyOne + twoSawOne.Count;
            Thread.Sleep(2500);
            Assert.Equal(stoppedAt, everyOne + twoSawOne.Count);
            // The two-second timer sees only even tick counts of the one-second timer.
            Assert.All(twoSawOne, seconds => Assert.Equal(0, seconds % 2));
            // Removal succeeds once, and then the timer is no longer found.
            Assert.True(plugin.RemoveTimer(two));
            Assert.False(plugin.RemoveTimer(two));
        }

        [Fact]
        public void Timers_ACallbackDisablingItself_LetsThePluginShutDown()
        {
            // Not this.Register: a plug-in that hangs must not hang the cleanup as well.
            var plugin = new TestPlugin(NewName(), backgroundEvents: true);
            this.Host.RegisterPlugin(plugin);
            plugin.InitIO("");
            WaitUntil(() => plugin.IsInitialized);
            int calls = 0;
            AlbeRixPluginBase.TimerCallbackResult self = null;
            // False creates the timer disabled, so self is assigned before the callback can run
            // and clear Enabled.
            self = plugin.AddTimer(1, o => { Interlocked.Increment(ref calls); self.Enabled = false; }, false);
            self.Enabled = true;

            WaitUntil(() => calls == 1);
            // Shutdown runs on a background thread joined with a timeout, so a hang fails the test
            // instead of blocking it.
            var shutdown = new Thread(plugin.ShutdownIO) { IsBackground = true };
            shutdown.Start();
            Assert.True(shutdown.Join(10000));
            Assert.Equal(1, calls);
            // Without Register, the test deletes the cache directory itself.
            Directory.Delete(Path.GetDirectoryName(CacheFile(plugin)), true);
        }
    }

    public class ShutdownAndNameTests : HostTestBase
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Shutdown_SavesCacheAndUnregistersLinksOnlyWhileHomeSeerRuns(bool homeSeerShuttingDown)
        {
            var plugin = this.Start(true);
            plugin.ServeTagPage();
            plugin.RegisterWebPage(plugin.TagPageName, registerConfigLink: true);
            Assert.Single(this.Host.Links);
            this.Host.ShuttingDown = homeSeerShuttingDown;

            plugin.ShutdownIO();

            Assert.Null(plugin.DeviceInfoCache);
            Assert.True(File.Exists(CacheFile(plugin)));
            // When the host is shutting down, links stay registered; otherwise they are removed.
            Assert.Equal(homeSeerShuttingDown ? 1 : 0, this.Host.Links.Count);
            Assert.Equal(homeSeerShuttingDown ? 1 : 0, this.Host.ConfigLinks.Count);
            plugin.HSEvent(HSEvent.VALUE_CHANGE, new object[] { 8, "", 1.0, 0.0, this.Kitchen });
            // Gives the background queue time to run anything that was wrongly queued.
            Thread.Sleep(100);
            Assert.Empty(plugin.CallsSnapshot());
        }

        [Fact]
        public void Shutdown_BeforeTheQueuedStartupReadRuns_LetsItEndQuietly()
        {
            // The device read queued by InitIO must end quietly: an exception on its pool thread
            // would end the test process.
            for (int i = 0; i < 10; i++)
            {
                var plugin = this.Register(new TestPlugin(NewName()));
                Assert.Equal("", plugin.InitIO(""));
                plugin.ShutdownIO();
            }
            Thread.Sleep(500);
        }

        [Fact]
        public void SetDeviceValueAndString_UpdateCacheThenHomeSeer()
        {
            // Setting values through the plugin updates the cache and then the host without
            // raising handler calls.
            var plugin = this.Start(new TestPlugin(NewName(), trackDeviceValues: false));
            plugin.SetDeviceValue(this.Kitchen, 50);
            plugin.SetDeviceString(this.Kitchen, "half", false);

            Assert.Equal(50, this.Host.DeviceValueEx(this.Kitchen));
            Assert.Equal("half", this.Host.DeviceString(this.Kitchen));
            var info = plugin.DeviceInfoCache.GetDeviceInfo(this.Kitchen);
            Assert.Equal(50, info.GetValue(null, true));
            Assert.Equal("half", info.GetString(null, true));
            Assert.Empty(plugin.CallsSnapshot());
        }

        [Fact]
        public void Names_ComeFromThePluginName()
        {
            var plugin = new TestPlugin("My-Test Plugin");
            Assert.Equal("My-Test Plugin", plugin.PluginName);
            // The short name drops '-' and spaces, and the INI and data file names are built from
            // it.
            Assert.Equal("MyTestPlugin", plugin.ShortName());
            Assert.Equal("MyTestPlugin.ini", plugin.IniFileName());
            Assert.Equal("MyTestPlugin.dat", plugin.DataFileName());
        }
    }
}
