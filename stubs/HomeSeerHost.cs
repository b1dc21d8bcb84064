// Stand-in for the HomeSeer HS3 host program, which is not rebuilt here: an in-memory host that
// implements IHSApplication and IAppCallbackAPI so plug-ins derived from AlbeRix can run. Every answer
// comes from what was put in: devices, values, pairs, INI settings, variables, plug-ins and pages.
using System;
using System.Collections.Generic;
using System.Linq;
using HomeSeerAPI;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.Enums;
using HomeSeerAPI.VSVGPairs;
using Hspi;
using Scheduler.Classes;

namespace HomeSeer
{
    public class HomeSeerHost : IHSApplication, IAppCallbackAPI
    {
        private class DeviceRecord
        {
            public DeviceClass Device;
            public double Value;
            public string Text = "";
            public readonly List<VSPair> StatusPairs = new List<VSPair>();
            public readonly List<VGPair> GraphicPairs = new List<VGPair>();
        }

        private readonly object sync = new object();
        private readonly SortedDictionary<int, DeviceRecord> devices = new SortedDictionary<int, DeviceRecord>();
        // INI files keep their sections and keys in the order they were written.
        private readonly Dictionary<string, List<KeyValuePair<string, List<KeyValuePair<string, string>>>>> iniFiles =
            new Dictionary<string, List<KeyValuePair<string, List<KeyValuePair<string, string>>>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<HspiBase2> plugins = new List<HspiBase2>();
        private readonly Dictionary<string, HspiBase2> pages = new Dictionary<string, HspiBase2>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Tuple<HSEvent, string>> eventCallbacks = new HashSet<Tuple<HSEvent, string>>();
        private int nextRef = 1;

        public bool IsStarting { get; set; }
        public bool ShuttingDown { get; set; }
        public List<string> Log { get; } = new List<string>();
        public List<WebPageDesc> Links { get; } = new List<WebPageDesc>();
        public List<WebPageDesc> ConfigLinks { get; } = new List<WebPageDesc>();

        #region Devices, as the host's user or another plug-in changes them

        /// <summary>Adds a device (a new ref when it has none) and raises CONFIG_CHANGE add; returns its ref.</summary>
        public int AddDevice(DeviceClass device, double value = 0, string text = "")
        {
            lock (this.sync)
            {
                if (device.Ref == 0)
                    device.Ref = this.nextRef;
                this.nextRef = Math.Max(this.nextRef, device.Ref + 1);
                this.devices[device.Ref] = new DeviceRecord { Device = device, Value = value, Text = text };
            }
            this.RaiseConfigChange(device.Ref, 1, "");
            return device.Ref;
        }

        /// <summary>Changes a device and raises CONFIG_CHANGE change with the given detail names.</summary>
        public void ChangeDevice(int deviceRef, Action<DeviceClass> change, params string[] details)
        {
            change((DeviceClass)this.GetDeviceByRef(deviceRef));
            this.RaiseConfigChange(deviceRef, 3, string.Join(",", details));
        }

        public void RemoveDevice(int deviceRef)
        {
            lock (this.sync)
                this.devices.Remove(deviceRef);
            this.RaiseConfigChange(deviceRef, 2, "");
        }

        private void RaiseConfigChange(int deviceRef, int action, string details)
        {
            this.RaiseEvent(HSEvent.CONFIG_CHANGE, new object[] { (int)HSEvent.CONFIG_CHANGE, 0, "", deviceRef, action, details });
        }

        public bool DeviceVGP_AddPair(int deviceRef, VGPair pair)
        {
            DeviceRecord record = this.Record(deviceRef);
            if (record == null)
                return false;
            lock (this.sync)
                record.GraphicPairs.Add(pair);
            return true;
        }

        #endregion

        #region Plug-ins, pages and events

        /// <summary>Lists the plug-in and hands it this host's interfaces.</summary>
        public void RegisterPlugin(HspiBase2 plugin)
        {
            plugin.Connect(this, this);
            lock (this.sync)
                this.plugins.Add(plugin);
        }

        public string[] GetPluginsList()
        {
            lock (this.sync)
                return this.plugins.Select(p => p.Name + ":" + p.InstanceFriendlyName()).ToArray();
        }

        public object PluginFunction(string plugin, string instance, string procName, object[] parms)
        {
            HspiBase2 target;
            lock (this.sync)
                target = this.plugins.FirstOrDefault(p => string.Equals(p.Name, plugin, StringComparison.OrdinalIgnoreCase) &&
                                                          p.InstanceFriendlyName() == (instance ?? ""));
            return target?.PluginFunction(procName, parms);
        }

        public void RegisterEventCB(HSEvent eventType, string plugin, string instance)
        {
            lock (this.sync)
                this.eventCallbacks.Add(Tuple.Create(eventType, plugin));
        }

        public bool IsRegisteredFor(HSEvent eventType, string plugin)
        {
            lock (this.sync)
                return this.eventCallbacks.Contains(Tuple.Create(eventType, plugin));
        }

        /// <summary>Delivers an event to every plug-in registered for its type, on the calling thread.</summary>
        public void RaiseEvent(HSEvent eventType, object[] parameters)
        {
            List<HspiBase2> targets;
            lock (this.sync)
                targets = this.plugins.Where(p => this.eventCallbacks.Contains(Tuple.Create(eventType, p.Name))).ToList();
            foreach (HspiBase2 plugin in targets)
                plugin.HSEvent(eventType, parameters);
        }

        public string RegisterPage(string link, string plugin, string instance)
        {
            lock (this.sync)
                this.pages[link] = this.plugins.First(p => p.Name == plugin && p.InstanceFriendlyName() == (instance ?? ""));
            return "";
        }

        /// <summary>A browser's request for a registered page; null when no plug-in registered it.</summary>
        public string GetPage(string link, string user, int userRights, string queryString = "")
        {
            HspiBase2 plugin;
            lock (this.sync)
                this.pages.TryGetValue(link, out plugin);
            return plugin?.GetPagePlugin(link, user, userRights, queryString);
        }

        /// <summary>A browser's post to a registered page.</summary>
        public string PostPage(string link, string data, string user, int userRights)
        {
            HspiBase2 plugin;
            lock (this.sync)
                this.pages.TryGetValue(link, out plugin);
            return plugin?.PostBackProc(link, data, user, userRights);
        }

        public void RegisterLink(WebPageDesc link)
        {
            lock (this.sync)
                this.Links.Add(link);
        }

        public void RegisterConfigLink(WebPageDesc link)
        {
            lock (this.sync)
                this.ConfigLinks.Add(link);
        }

        public void UnRegisterAllLinks(string plugin)
        {
            lock (this.sync)
            {
                this.Links.RemoveAll(l => l.plugInName == plugin);
                this.ConfigLinks.RemoveAll(l => l.plugInName == plugin);
            }
        }

        public string GetPageHeader(string pageName, string title, string extraMeta, string headerExtra, bool hideLinks, bool noHeader,
            bool showLogo, bool noLinks, bool hideMenu)
        {
            // Here pageName, hideLinks, noHeader, showLogo, noLinks and hideMenu are ignored,
            // giving a bare head and an open body around the encoded title. HomeSeer's own header
            // also carries its menus and links.
            return "<html><head><title>" + System.Net.WebUtility.HtmlEncode(title) + "</title>" + extraMeta + headerExtra + "</head><body>";
        }

        public string GetPageFooter(bool hideLinks)
        {
            return "</body></html>";
        }

        #endregion

        #region IHSApplication: devices

        public bool AppStarting(bool wait)
        {
            return this.IsStarting;
        }

        public int DeviceCount
        {
            get { lock (this.sync) return this.devices.Count; }
        }

        private DeviceRecord Record(int deviceRef)
        {
            lock (this.sync)
            {
                this.devices.TryGetValue(deviceRef, out DeviceRecord record);
                return record;
            }
        }

        public object GetDeviceByRef(int deviceRef)
        {
            return this.Record(deviceRef)?.Device;
        }

        public bool DeviceExistsRef(int deviceRef)
        {
            return this.Record(deviceRef) != null;
        }

        public object GetDeviceEnumerator()
        {
            lock (this.sync)
                return new clsDeviceEnumeration(this.devices.Values.Select(r => r.Device).ToList());
        }

        public double DeviceValueEx(int deviceRef)
        {
            return this.Record(deviceRef)?.Value ?? 0;
        }

        public string DeviceString(int deviceRef)
        {
            return this.Record(deviceRef)?.Text ?? "";
        }

        /// <summary>Raises VALUE_CHANGE when the value differs from the current one, else VALUE_SET.</summary>
        public void SetDeviceValueByRef(int deviceRef, double value, bool trigger)
        {
            DeviceRecord record = this.Record(deviceRef);
            if (record == null)
                return;
            double old = record.Value;
            record.Value = value;
            HSEvent eventType = old != value ? HSEvent.VALUE_CHANGE : HSEvent.VALUE_SET;
            this.RaiseEvent(eventType, new object[] { (int)eventType, record.Device.Address, value, old, deviceRef });
        }

        public void SetDeviceString(int deviceRef, string text, bool reset)
        {
            DeviceRecord record = this.Record(deviceRef);
            if (record == null)
                return;
            record.Text = text;
            this.RaiseEvent(HSEvent.STRING_CHANGE, new object[] { (int)HSEvent.STRING_CHANGE, record.Device.Address, text, deviceRef });
        }

        private VSPair[] Pairs(int deviceRef)
        {
            DeviceRecord record = this.Record(deviceRef);
            if (record == null)
                return new VSPair[0];
            lock (this.sync)
                return record.StatusPairs.ToArray();
        }

        /// <summary>
        /// The controls are the pairs that control: a single value is one control, a range is one single range
        /// entry or, unless singleRangeEntry, one control per whole value.
        /// </summary>
        public CAPIControl[] CAPIGetControlEx(int deviceRef, bool singleRangeEntry)
        {
            var controls = new List<CAPIControl>();
            foreach (VSPair pair in this.Pairs(deviceRef).Where(p => (p.ControlStatus & ePairStatusControl.Control) != 0))
            {
                if (pair.PairType == VSVGPairType.SingleValue)
                {
                    controls.Add(new CAPIControl { Label = pair.Status, ControlValue = pair.Value });
                    continue;
                }
                var range = new ValueRange { RangeStart = pair.RangeStart, RangeEnd = pair.RangeEnd, RangeStatusPrefix = pair.RangeStatusPrefix, RangeStatusSuffix = pair.RangeStatusSuffix };
                if (singleRangeEntry)
                    controls.Add(new CAPIControl { Label = range.Text(pair.RangeStart), ControlValue = pair.RangeStart, SingleRangeEntry = true, Range = range });
                else
                    for (double value = pair.RangeStart; value <= pair.RangeEnd; value++)
                        controls.Add(new CAPIControl { Label = range.Text(value), ControlValue = value });
            }
            return controls.ToArray();
        }

        public VSPair[] DeviceVSP_GetAllStatus(int deviceRef)
        {
            return this.Pairs(deviceRef).Where(p => (p.ControlStatus & ePairStatusControl.Status) != 0).ToArray();
        }

        public string DeviceVSP_GetStatus(int deviceRef, double value, ePairStatusControl pairType)
        {
            DeviceRecord record = this.Record(deviceRef);
            VSPair pair = this.Pairs(deviceRef).FirstOrDefault(p => (p.ControlStatus & pairType) != 0 && p.Covers(value));
            return pair?.GetPairString(value, record.Device.ScaleText, record.Device.AdditionalDisplayData) ?? "";
        }

        public int DeviceVSP_CountControl(int deviceRef)
        {
            return this.Pairs(deviceRef).Count(p => (p.ControlStatus & ePairStatusControl.Control) != 0);
        }

        public int DeviceVSP_CountStatus(int deviceRef)
        {
            return this.Pairs(deviceRef).Count(p => (p.ControlStatus & ePairStatusControl.Status) != 0);
        }

        /// <summary>False when the device is missing or a pair already covers the new pair's value.</summary>
        public bool DeviceVSP_AddPair(int deviceRef, VSPair pair)
        {
            DeviceRecord record = this.Record(deviceRef);
            if (record == null)
                return false;
            lock (this.sync)
            {
                if (record.StatusPairs.Any(p => p.Covers(pair.PairType == VSVGPairType.SingleValue ? pair.Value : pair.RangeStart)))
                    return false;
                record.StatusPairs.Add(pair);
            }
            return true;
        }

        public void DeviceVSP_ClearAll(int deviceRef, bool trueConfirm)
        {
            DeviceRecord record = this.Record(deviceRef);
            if (record != null && trueConfirm)
                lock (this.sync)
                    record.StatusPairs.Clear();
        }

        public int DeviceVGP_Count(int deviceRef)
        {
            DeviceRecord record = this.Record(deviceRef);
            lock (this.sync)
                return record?.GraphicPairs.Count ?? 0;
        }

        public VGPair DeviceVGP_Get(int deviceRef, double value)
        {
            DeviceRecord record = this.Record(deviceRef);
            lock (this.sync)
                return record?.GraphicPairs.FirstOrDefault(p => p.Covers(value));
        }

        public string DeviceVGP_GetGraphic(int deviceRef, double value)
        {
            return this.DeviceVGP_Get(deviceRef, value)?.Graphic ?? "";
        }

        /// <summary>HomeSeer writes its database here; in memory there is nothing to write.</summary>
        public void SaveEventsDevices()
        {
        }

        #endregion

        #region IHSApplication: settings, variables and log

        private List<KeyValuePair<string, string>> Section(string section, string fileName, bool create)
        {
            if (!this.iniFiles.TryGetValue(fileName ?? "", out var file))
            {
                if (!create)
                    return null;
                this.iniFiles[fileName ?? ""] = file = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            }
            var found = file.FirstOrDefault(s => string.Equals(s.Key, section, StringComparison.OrdinalIgnoreCase));
            if (found.Value == null && create)
            {
                found = new KeyValuePair<string, List<KeyValuePair<string, string>>>(section, new List<KeyValuePair<string, string>>());
                file.Add(found);
            }
            return found.Value;
        }

        public string GetINISetting(string section, string key, string defaultValue, string fileName)
        {
            lock (this.sync)
            {
                var entries = this.Section(section, fileName, false);
                var entry = entries?.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
                return entry?.Key != null ? entry.Value.Value : defaultValue;
            }
        }

        public void SaveINISetting(string section, string key, string value, string fileName)
        {
            lock (this.sync)
            {
                var entries = this.Section(section, fileName, true);
                int index = entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    entries[index] = new KeyValuePair<string, string>(key, value);
                else
                    entries.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        public void ClearINISection(string section, string fileName)
        {
            lock (this.sync)
                this.Section(section, fileName, false)?.Clear();
        }

        /// <summary>The section's entries as "key=value", in the order written.</summary>
        public string[] GetINISectionEx(string section, string fileName)
        {
            lock (this.sync)
                return (this.Section(section, fileName, false) ?? new List<KeyValuePair<string, string>>()).Select(e => e.Key + "=" + e.Value).ToArray();
        }

        public string CreateVar(string name)
        {
            lock (this.sync)
                if (!this.variables.ContainsKey(name))
                    this.variables[name] = null;
            return "";
        }

        public string SaveVar(string name, object value)
        {
            lock (this.sync)
            {
                if (!this.variables.ContainsKey(name))
                    return "Variable " + name + " does not exist";
                this.variables[name] = value;
            }
            return "";
        }

        public object GetVar(string name)
        {
            lock (this.sync)
            {
                this.variables.TryGetValue(name, out object value);
                return value;
            }
        }

        /// <summary>Keeps the entry as "type: message" and raises LOG.</summary>
        public void WriteLog(string type, string message)
        {
            lock (this.sync)
                this.Log.Add(type + ": " + message);
            this.RaiseEvent(HSEvent.LOG, new object[] { (int)HSEvent.LOG, DateTime.Now, type, message, "", 0, 0, 0, 0 });
        }

        #endregion
    }
}
