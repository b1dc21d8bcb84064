/*
 * Runs a sample plug-in end to end against the in-memory host, taking HomeSeer's part itself. Main
 * first fills the host with location settings, four devices and one tag rule. It then registers
 * the plug-in, starts it, and polls until the plug-in is ready. Next it prints the interface
 * status and each tag's devices, and sets the kitchen light so that the plug-in's value handler
 * can signal back through ValueChanged. Finally it reads the tag page's title, shuts the plug-in
 * down and reports whether the device cache file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HomeSeer;
using HomeSeerAPI;
using HomeSeerAPI.Enums;
using HomeSeerAPI.VSVGPairs;
using Scheduler.Classes;

namespace AlbeRix.Example
{
    /// <summary>
    /// A small plug-in: tags start with "#", handlers run on the background thread, and the tag rules
    /// page is served once started.
    /// </summary>
    public class ExamplePlugin : AlbeRixPluginBase
    {
        /// <summary>
        /// OnDeviceValueChange sets this, and Main waits on it after changing the kitchen light, so
        /// Main does not go on before the handler has run.
        /// </summary>
        public readonly ManualResetEventSlim ValueChanged = new ManualResetEventSlim();

        public ExamplePlugin() : base("#", ReadDevicesEnum.PreRead, ReadControlsEnum.OnDemmand, backgroundEvents: true)
        {
        }

        protected override string GetName()
        {
            return "Example Plugin";
        }

        public override string InitIO(string port)
        {
            // The base InitIO runs first and its result is passed back unchanged. The tag page is
            // created and registered only afterwards.
            string result = base.InitIO(port);
            this.TagConfigPage = new TagConfigPage(this);
            this.RegisterWebPage(this.TagConfigPage.PageName, "Tag Rules");
            return result;
        }

        /// <summary>
        /// This reads TagConfigPage, which is assigned in InitIO, so Main reads it only after
        /// InitIO has run.
        /// </summary>
        public string TagPageName => this.TagConfigPage.PageName;

        protected override void OnDeviceValueChange(int deviceRef, double oldValue, double newValue)
        {
            Console.WriteLine("OnDeviceValueChange: {0} went from {1} to {2}", this.DeviceInfoCache.GetDeviceInfo(deviceRef).FullName, oldValue, newValue);
            // This wakes Main, which is blocked in ValueChanged.Wait after SetDeviceValueByRef.
            this.ValueChanged.Set();
        }
    }

    /// <summary>
    /// Does HomeSeer's part with the in-memory host stand-in: devices, settings, one tag rule, then
    /// the plug-in's start, an event, a page and the shutdown.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var host = new HomeSeerHost();
            // These settings go in the host's default file, whose name is empty. They switch on a
            // second location level and name the two levels Room and Floor.
            host.SaveINISetting("Settings", "bUseLocation2", "True", "");
            host.SaveINISetting("Settings", "gLocLabel", "Room", "");
            host.SaveINISetting("Settings", "gLocLabel2", "Floor", "");

            int lamp = host.AddDevice(new DeviceClass { Name = "Lamp", Location = "Living Room", Location2 = "Ground", Relationship = eRelationship.Parent_Root });
            // The child is created with the lamp's ref. The lamp gets its link to the child in the
            // next statement, because the child's ref is known only once AddDevice has returned
            // it.
            int lampPower = host.AddDevice(new DeviceClass { Name = "Lamp Power", Location = "Living Room", Location2 = "Ground", Relationship = eRelationship.Child, AssociatedDevices = new[] { lamp } });
            ((DeviceClass)host.GetDeviceByRef(lamp)).AssociatedDevices = new[] { lampPower };
            int kitchen = host.AddDevice(new DeviceClass { Name = "Kitchen Light", Location = "Kitchen", Location2 = "Ground", UserNote = "#Lights" });
            host.DeviceVSP_AddPair(kitchen, new VSPair(ePairStatusControl.Both) { Value = 0, Status = "Off" });
            host.DeviceVSP_AddPair(kitchen, new VSPair(ePairStatusControl.Both) { Value = 100, Status = "On" });
            host.AddDevice(new DeviceClass { Name = "Temperature", Location = "Bedroom", Location2 = "First", DeviceTypeString = "Sensor" });

            // One tag rule in the plug-in's INI: devices whose type is "Sensor" get the tag "Sensors".
            host.SaveINISetting("Tags", "Tag1", "Sensors", "ExamplePlugin.ini");
            host.SaveINISetting("Rules", "Tag1_Rule_1_1", "DeviceType,Exact,False,Sensor", "ExamplePlugin.ini");

            var plugin = new ExamplePlugin();
            host.RegisterPlugin(plugin);
            plugin.InitIO("");
            // This polls up to 300 times at 100 ms, about 30 seconds, until the plug-in is
            // initialized and registered with the host for CONFIG_CHANGE. On timeout Main carries
            // on regardless.
            for (int i = 0; i < 300 && !(plugin.IsInitialized && host.IsRegisteredFor(HSEvent.CONFIG_CHANGE, plugin.Name)); i++)
                Thread.Sleep(100);

            IPlugInAPI.strInterfaceStatus status = plugin.InterfaceStatus();
            Console.WriteLine("InterfaceStatus: {0} {1}", status.intStatus, status.sStatus);
            foreach (string tag in plugin.DeviceInfoCache.Tags)
            {
                // Tags is enumerated by name, and Tags[tag] gives the value that GetDevicesForTag
                // takes.
                var names = plugin.DeviceInfoCache.GetDevicesForTag(plugin.DeviceInfoCache.Tags[tag]).Select(d => plugin.DeviceInfoCache.GetDeviceInfo(d).DecoratedFullName);
                Console.WriteLine("Tag {0}: {1}", tag, string.Join("; ", names));
            }

            // The kitchen light was added with value 0. Since 100 differs from it, the host raises
            // VALUE_CHANGE rather than VALUE_SET.
            host.SetDeviceValueByRef(kitchen, 100, true);
            // This returns after at most ten seconds whether or not the handler signalled, and the
            // result is not checked.
            plugin.ValueChanged.Wait(10000);

            string page = host.GetPage(plugin.TagPageName, "admin", 2);
            // With no registered page GetPage returns null, so the ?? "" stops Regex.Match from
            // throwing. The failed match then prints an empty title.
            Console.WriteLine("Tag page title: {0}", Regex.Match(page ?? "", "<title>(.*?)</title>").Groups[1].Value);

            // The path is computed while the plug-in still runs, but the file is checked only
            // after ShutdownIO, so the printout reflects what shutdown left on disk.
            string cacheFile = Path.GetFullPath(plugin.DeviceInfoCache.BuildCacheFileName("Data", DeviceInfoCache.CacheFileName, false));
            plugin.ShutdownIO();
            Console.WriteLine("Device cache saved: {0} ({1})", cacheFile, File.Exists(cacheFile) ? "exists" : "missing");
            return 0;
        }
    }
}
