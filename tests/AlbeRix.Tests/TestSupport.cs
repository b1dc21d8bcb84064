/*
 * Supplies the host fixture and the plug-in doubles that the tests drive. TestPlugin records each
 * handler call, with the thread that ran it, under one lock, and exposes protected base members
 * through public wrappers. PeerPlugin counts calls to methods that other plug-ins would call.
 * HostTestBase builds a host with five devices, then starts plug-ins in order: register, InitIO,
 * then wait until the plug-in is initialized and registered for CONFIG_CHANGE. It shuts each
 * plug-in down afterwards and deletes its data folder. Tests run one at a time because plug-ins
 * share the working folder and static caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HomeSeer;
using HomeSeerAPI;
using HomeSeerAPI.Enums;
using HomeSeerAPI.VSVGPairs;
using Scheduler.Classes;
using Xunit;

// The plug-ins share the working folder (Data/, INI-less files) and static page caches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlbeRix.Tests
{
    /// <summary>A plug-in as an author writes one: every handler records its call.</summary>
    public class TestPlugin : AlbeRixPluginBase
    {
        /// <summary>
        /// Returned by GetName. NewName numbers names so each plug-in gets its own data folder and
        /// INI file.
        /// </summary>
        private readonly string name;
        /// <summary>
        /// Locked on itself by Record, and shares that lock with HandlerThreads, so entry i of both
        /// lists describes the same call.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly List<int> HandlerThreads = new List<int>();
        /// <summary>
        /// Filled by InitializationStatus, with its own lock, as the base class reports startup
        /// progress.
        /// </summary>
        public readonly List<Tuple<ReadDevicesStatusEnum, string>> Statuses = new List<Tuple<ReadDevicesStatusEnum, string>>();
        /// <summary>
        /// Filled by BackgroundInitializationStatus under its own lock.
        /// </summary>
        public readonly List<Tuple<ReadDevicesStatusEnum, string>> BackgroundStatuses = new List<Tuple<ReadDevicesStatusEnum, string>>();

        /// <summary>
        /// Always uses the "#" tag prefix and pre-read devices. The remaining arguments let tests
        /// choose background events, how controls are read and whether device values are tracked.
        /// </summary>
        public TestPlugin(string name, bool backgroundEvents = false, ReadControlsEnum readControls = ReadControlsEnum.OnDemmand, bool trackDeviceValues = true)
            : base("#", ReadDevicesEnum.PreRead, readControls, backgroundEvents, trackDeviceValues)
        {
            this.name = name;
        }

        protected override string GetName() => this.name;

        /// <summary>
        /// These one-line members only forward to protected base members so tests can call them.
        /// </summary>
        public TimerCallbackResult AddTimer(int frequency, TimerCallback callback, bool enabled = true) => this.AddTimerCallback(frequency, callback, enabled);

        public bool RemoveTimer(TimerCallbackResult timer) => this.RemoveTimerCallback(timer);

        public bool Queue(int typeId, int deviceRef, object value1, object value2) => this.QueueBackgroundEvent(typeId, deviceRef, value1, value2);

        /// <summary>
        /// Replaces the plug-in's tag page with a new TagConfigPage, optionally titled with a group
        /// description.
        /// </summary>
        public void ServeTagPage(string groupDescription = null) => this.TagConfigPage = new TagConfigPage(this, groupDescription, true);

        public string TagPageName => this.TagConfigPage.PageName;

        public string Button(string name, bool enabled, bool blockUi) => this.FormButton("page", name, "Go", true, "", "", "tip", enabled, "", blockUi);

        public string Id(string name) => this.HtmlId(name);

        public string ConfigPage(string page, int deviceRef) => this.PageNameWithConfigAttributes(page, deviceRef);

        /// <summary>
        /// Clearing the cache lets tests observe behaviour when the plug-in has none.
        /// </summary>
        public void DropCache() => this.DeviceInfoCache = null;

        /// <summary>
        /// Handlers may run on other threads, so both lists are appended under one lock and stay
        /// the same length.
        /// </summary>
        private void Record(string call)
        {
            lock (this.Calls)
            {
                this.Calls.Add(call);
                this.HandlerThreads.Add(Thread.CurrentThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so a test can enumerate it while handlers keep
        /// appending.
        /// </summary>
        public string[] CallsSnapshot()
        {
            lock (this.Calls)
                return this.Calls.ToArray();
        }

        protected override void InitializationStatus(ReadDevicesStatusEnum status, int deviceCount, int currentDeviceRef, string currentDeviceName)
        {
            lock (this.Statuses)
                this.Statuses.Add(Tuple.Create(status, currentDeviceName));
        }

        protected override void BackgroundInitializationStatus(ReadDevicesStatusEnum status, int deviceCount, int currentDeviceRef, string currentDeviceName)
        {
            lock (this.BackgroundStatuses)
                this.BackgroundStatuses.Add(Tuple.Create(status, currentDeviceName));
        }

        protected override void OnSetupChange() => this.Record("SetupChange");
        protected override void OnDeviceAdded(int deviceRef) => this.Record("DeviceAdded " + deviceRef);
        protected override void OnDeviceDeleted(int deviceRef) => this.Record("DeviceDeleted " + deviceRef);
        protected override void OnDeviceModified(int deviceRef, DeviceChange changes) => this.Record("DeviceModified " + deviceRef + " " + changes);
        protected override void OnEventAdded(int eventRef) => this.Record("EventAdded " + eventRef);
        protected override void OnEventDeleted(int eventRef) => this.Record("EventDeleted " + eventRef);
        protected override void OnEventChange(int eventRef, EventChange change) => this.Record("EventChange " + eventRef + " " + change);
        protected override void OnGroupAdded(int groupRef) => this.Record("GroupAdded " + groupRef);
        protected override void OnGroupDeleted(int groupRef) => this.Record("GroupDeleted " + groupRef);
        protected override void OnGroupChange(int groupRef) => this.Record("GroupChange " + groupRef);
        protected override void OnDeviceValueSet(int deviceRef, double oldValue, double newValue) => this.Record("ValueSet " + deviceRef + " " + oldValue + ">" + newValue);
        protected override void OnDeviceValueChange(int deviceRef, double oldValue, double newValue) => this.Record("ValueChange " + deviceRef + " " + oldValue + ">" + newValue);
        protected override void OnDeviceStringChange(int deviceRef, bool isChange, string text) => this.Record("StringChange " + deviceRef + " " + text);
        protected override void OnLog(string log) => this.Record("Log " + log);
        /// <summary>
        /// Tags are sorted so the recorded text does not depend on set order.
        /// </summary>
        protected override void OnTagsChanged(int deviceRef, ISet<string> tags) => this.Record("TagsChanged " + deviceRef + " " + string.Join(",", tags.OrderBy(t => t)));
        protected override void OnUserEvent(int typeId, int deviceOrEventRef, object value1, object value2) => this.Record("UserEvent " + typeId + " " + deviceOrEventRef + " " + value1 + " " + value2);
    }

    /// <summary>
    /// A peer plug-in that serves its tags the way a tags plug-in does, and cross links the way a links
    /// plug-in does; each call is counted.
    /// </summary>
    public class PeerPlugin : TestPlugin
    {
        /// <summary>
        /// Incremented with Interlocked because peers may be called from other threads.
        /// </summary>
        public int Asked;

        /// <summary>
        /// Reads controls at startup, unlike TestPlugin's on-demand default.
        /// </summary>
        public PeerPlugin(string name) : base(name, readControls: ReadControlsEnum.PreRead)
        {
        }

        public IList<object> GetTagsAndDevices()
        {
            Interlocked.Increment(ref this.Asked);
            return this.DeviceInfoCache.GetTagsAndDevicesApi();
        }

        public IList<object> GetDevicesForTag(string tag)
        {
            Interlocked.Increment(ref this.Asked);
            return this.DeviceInfoCache.GetDevicesForTagApi(tag);
        }

        public IList<object> GetTagsForDevice(int deviceRef)
        {
            Interlocked.Increment(ref this.Asked);
            return this.DeviceInfoCache.GetTagsForDeviceApi(deviceRef);
        }

        public IList<object> GetCrossLinkedPeers(int deviceRef, bool applySquelch)
        {
            Interlocked.Increment(ref this.Asked);
            // Echoes its inputs so a caller can check what was passed: device 5 with squelch on
            // gives [1005, true].
            return new List<object> { deviceRef + 1000, applySquelch };
        }
    }

    /// <summary>
    /// A host holding a lamp (root) with a switch and a meter (children), a kitchen light with status
    /// pairs and a sensor; plug-ins started on it are shut down and their files removed afterwards.
    /// </summary>
    public abstract class HostTestBase : IDisposable
    {
        /// <summary>
        /// Static, so names stay unique across every test class in the run.
        /// </summary>
        private static int counter;
        protected readonly HomeSeerHost Host = new HomeSeerHost();
        /// <summary>
        /// Every registered plug-in, so Dispose can shut it down even if its start failed.
        /// </summary>
        private readonly List<AlbeRixPluginBase> plugins = new List<AlbeRixPluginBase>();
        protected readonly int Lamp, LampPower, LampEnergy, Kitchen, Sensor;

        /// <summary>
        /// Lamp is added first so its children can list it, then Lamp's own associations are set
        /// once the children's refs exist. Kitchen Light carries the notes "#Lights #!Excluded" and
        /// three status pairs: Off at 0, On at 100, and a "Dim n%" range from 1 to 3. Sensor
        /// carries "#Climate".
        /// </summary>
        protected HostTestBase()
        {
            this.Lamp = this.Host.AddDevice(new DeviceClass { Name = "Lamp", Location = "Living", Location2 = "Ground", Interface = "Z-Wave", DeviceTypeString = "Root", Relationship = eRelationship.Parent_Root });
            this.LampPower = this.Host.AddDevice(new DeviceClass { Name = "Lamp Power", Location = "Living", Location2 = "Ground", Interface = "Z-Wave", DeviceTypeString = "Switch", Relationship = eRelationship.Child, AssociatedDevices = new[] { this.Lamp } });
            this.LampEnergy = this.Host.AddDevice(new DeviceClass { Name = "Lamp Energy", Location = "Living", Location2 = "Ground", Interface = "Z-Wave", DeviceTypeString = "Meter", Relationship = eRelationship.Child, AssociatedDevices = new[] { this.Lamp } });
            ((DeviceClass)this.Host.GetDeviceByRef(this.Lamp)).AssociatedDevices = new[] { this.LampPower, this.LampEnergy };
            this.Kitchen = this.Host.AddDevice(new DeviceClass { Name = "Kitchen Light", Location = "Kitchen", Location2 = "Ground", Interface = "Insteon", DeviceTypeString = "Dimmer", UserNote = "#Lights #!Excluded" });
            this.Host.DeviceVSP_AddPair(this.Kitchen, new VSPair(ePairStatusControl.Both) { Value = 0, Status = "Off" });
            this.Host.DeviceVSP_AddPair(this.Kitchen, new VSPair(ePairStatusControl.Both) { Value = 100, Status = "On" });
            this.Host.DeviceVSP_AddPair(this.Kitchen, new VSPair(ePairStatusControl.Both) { PairType = VSVGPairType.Range, RangeStart = 1, RangeEnd = 3, RangeStatusPrefix = "Dim ", RangeStatusSuffix = "%" });
            this.Sensor = this.Host.AddDevice(new DeviceClass { Name = "Temperature", Location = "Bedroom", Location2 = "First", Interface = "Z-Wave", DeviceTypeString = "Sensor", UserNote = "#Climate" });
        }

        protected static string NewName(string prefix = "Test Plugin")
        {
            // For example "Test Plugin 3".
            return prefix + " " + Interlocked.Increment(ref counter);
        }

        /// <summary>Registers the plug-in, starts it and waits until it is initialized and registered for events.</summary>
        protected T Start<T>(T plugin, bool wait = true) where T : AlbeRixPluginBase
        {
            // The host must know the plug-in before InitIO runs.
            this.Register(plugin);
            // An empty string from InitIO means it started without error.
            Assert.Equal("", plugin.InitIO(""));
            // Pass wait false to watch startup while it is still running.
            if (wait)
                WaitUntil(() => plugin.IsInitialized && this.Host.IsRegisteredFor(HSEvent.CONFIG_CHANGE, plugin.Name));
            return plugin;
        }

        /// <summary>Lists the plug-in with the host, which connects it, and shuts it down after the test.</summary>
        protected T Register<T>(T plugin) where T : AlbeRixPluginBase
        {
            // Registering connects the plug-in to the host.
            this.Host.RegisterPlugin(plugin);
            this.plugins.Add(plugin);
            return plugin;
        }

        protected TestPlugin Start(bool backgroundEvents = false)
        {
            return this.Start(new TestPlugin(NewName(), backgroundEvents));
        }

        /// <summary>
        /// Polls every 20 ms and fails once the deadline passes. The condition is tested before the
        /// deadline, so it can still pass on the last check.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int milliseconds = 15000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        protected static string CacheFile(AlbeRixPluginBase plugin)
        {
            // The name without spaces picks the folder: "Test Plugin 3" uses Data/TestPlugin3.
            return Path.Combine("Data", plugin.Name.Replace(" ", ""), DeviceInfoCache.CacheFileName);
        }

        public virtual void Dispose()
        {
            foreach (var plugin in this.plugins)
            {
                plugin.ShutdownIO();
                // DirectoryNotFoundException derives from IOException, so a plug-in that never
                // wrote a cache does not fail the test.
                try { Directory.Delete(Path.GetDirectoryName(CacheFile(plugin)), true); } catch (IOException) { }
            }
        }
    }
}
