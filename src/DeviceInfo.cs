/*
 * Keeps a local snapshot of one HomeSeer device's properties, tags and controls, refreshes it from
 * a DeviceClass, and matches it against tag rules. UpdateDevice reads the fields selected by a
 * change filter and returns the fields that changed as DeviceChange flags. It also sets the sticky
 * IsDirty flag. The constructor runs UpdateDevice with no filter and retries on
 * NullReferenceException. ProcessUserNote derives tag sets from the user note, BuildFullName
 * composes display names with help of a DeviceInfoCache, and Match, ApplyRule and ApplyMatchType
 * evaluate TagRule objects against this device or its associated devices. Controls and device
 * graphics are read from the host on request, and the control methods lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using HomeSeerAPI;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.DeviceTypeInfo_m;
using HomeSeerAPI.Enums;
using HomeSeerAPI.VSVGPairs;
using AlbeRix.Util;
using log4net;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Scheduler.Classes;

namespace AlbeRix
{
    /// <summary>
    /// Serializable type. Fields marked NonSerialized (cached value and string, per-device data,
    /// volatile settings) come back null after deserialization, while Controls and the
    /// auto-property backing fields travel with the object.
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        /// <summary>
        /// Shared empty sentinel for Tags and ExcludedTags. ProcessUserNote detects it by reference
        /// and swaps in a new set before the first Add, so a set handed out here must not be added
        /// to.
        /// </summary>
        private static readonly ISet<string> EMPTY_SET_STRING = new HashSet<string>();
        /// <summary>
        /// Assigned to AssociatedDevices when the relationship is not Child, Parent_Root or
        /// Indeterminate.
        /// </summary>
        private static readonly int[] EMPTY_INT_ARRAY = new int[0];

        /// <summary>
        /// Filled by GetValue on each read that does not use the cache; null until the first such
        /// read and after deserialization.
        /// </summary>
        [NonSerialized] internal double? CachedGetValue;
        /// <summary>
        /// Filled by GetString the same way; only null counts as missing, so a cached empty string
        /// is still served.
        /// </summary>
        [NonSerialized] internal string CachedGetString;
        /// <summary>
        /// Control lists read from the host. Null until ReadControls or GetControls creates them,
        /// and again after ClearControls; only touched inside the Synchronized methods.
        /// </summary>
        private ControlInfo Controls;
        /// <summary>
        /// Backing store of PerDeviceData, not serialized.
        /// </summary>
        [NonSerialized] private DeviceData PerDeviceDataStorage;

        /// <summary>
        /// Created on the first VolatileSettingPut; not serialized, so values are lost across a
        /// serialization round trip.
        /// </summary>
        [NonSerialized] private Dictionary<string, object> VolatileDeviceSettings;

        /// <summary>
        /// Runs a full UpdateDevice (no change filter) and retries on NullReferenceException. With
        /// i counting from 0, up to six attempts are made, and only the sixth failure is logged
        /// with the last stage reached; the object then keeps whatever fields were set. Other
        /// exceptions propagate to the caller.
        /// </summary>
        internal DeviceInfo(AlbeRixPluginBase plugin, IHSApplication hsApplication,
            DeviceClass device, string tagPrefix, ReadControlsEnum readControls)
        {
            var i = 0;
            while (true)
            {
                // Reset for each attempt; UpdateDevice overwrites it with the name of each host
                // call just before making it, so the log shows where the failing attempt stopped.
                var updateDeviceState = string.Empty;
                try
                {
                    UpdateDevice(plugin, hsApplication, device, tagPrefix, readControls, null, ref updateDeviceState);
                    break;
                }
                catch (NullReferenceException e)
                {
                    if (i > 4)
                    {
                        Utilities.WriteExceptionLog(plugin, e, "Exception in DeviceInfo constructor stage: " + updateDeviceState);
                        break;
                    }
                }

                i++;
            }
        }

        /// <summary>
        /// Trimmed name, replaced only when it differs ignoring case.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Location1, Location2 and InterfaceName are interned, so equal values on many devices
        /// share one string instance.
        /// </summary>
        public string Location1 { get; private set; }
        public string Location2 { get; private set; }
        public string InterfaceName { get; private set; }
        public string Address { get; private set; }
        public string DeviceTypeString { get; private set; }
        public DeviceTypeInfo DeviceTypeInfo { get; private set; }
        /// <summary>
        /// FullName, both decorated names and LocationName stay null until BuildFullName runs.
        /// </summary>
        public string FullName { get; private set; }
        public string DecoratedFullName { get; private set; }
        public string DecoratedFullNameAndType { get; private set; }
        public string LocationName { get; private set; }

        public int ReferenceId { get; private set; }

        /// <summary>
        /// Null until the first update that reads associated devices; afterwards the host's array
        /// or EMPTY_INT_ARRAY.
        /// </summary>
        public int[] AssociatedDevices { get; private set; }

        /// <summary>
        /// Null until ProcessUserNote runs with a non-null prefix; afterwards a case-insensitive
        /// set or the shared empty set.
        /// </summary>
        public ISet<string> Tags { get; private set; }

        public ISet<string> ExcludedTags { get; private set; }

        /// <summary>
        /// Read on every UpdateDevice regardless of the change filter, and never reported as a
        /// change.
        /// </summary>
        public DateTime LastChange { get; set; }

        public eRelationship Relationship { get; private set; }

        /// <summary>
        /// Address of the device when its interface is this plugin and the address is not blank;
        /// null otherwise.
        /// </summary>
        public string VirtualDevice { get; private set; }

        public DeviceData PerDeviceData
        {
            get { return PerDeviceDataStorage; }
            set { PerDeviceDataStorage = value; }
        }

        /// <summary>
        /// Bitwise OR of every dvMISC flag the device reported as set at the last refresh.
        /// </summary>
        public uint Misc { get; private set; }
        public bool CanDim { get; private set; }
        public string UserNote { get; private set; }

        /// <summary>
        /// Set by UpdateDevice and ReadControls when something changed; nothing in this class
        /// clears it.
        /// </summary>
        internal bool IsDirty { get; set; }

        /// <summary>
        /// Without useCache it always queries the host and overwrites the cache. With useCache the
        /// host is asked only when nothing is cached yet.
        /// </summary>
        public double GetValue(IHSApplication HS, bool useCache = false)
        {
            if (useCache && CachedGetValue.HasValue) return CachedGetValue.Value;
            CachedGetValue = HS.DeviceValueEx(ReferenceId);
            return CachedGetValue.Value;
        }

        /// <summary>
        /// Same pattern as GetValue for the device string.
        /// </summary>
        public string GetString(IHSApplication HS, bool useCache = false)
        {
            if (useCache && CachedGetString != null) return CachedGetString;
            CachedGetString = HS.DeviceString(ReferenceId);
            return CachedGetString;
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent puts and gets cannot race over
        /// creating or filling the dictionary.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void VolatileSettingPut(string key, object value)
        {
            if (VolatileDeviceSettings == null) VolatileDeviceSettings = new Dictionary<string, object>();
            VolatileDeviceSettings[key] = value;
        }

        /// <summary>
        /// Returns defaultValue when the key was never put or nothing was put at all; a stored null
        /// comes back as null, not as the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public object VolatileSettingGet(string key, object defaultValue = null)
        {
            object value;
            if (VolatileDeviceSettings != null && VolatileDeviceSettings.TryGetValue(key, out value)) return value;
            return defaultValue;
        }

        /// <summary>
        /// Falls back to Name until BuildFullName has set FullName.
        /// </summary>
        public override string ToString()
        {
            return FullName ?? Name;
        }

        /// <summary>
        /// Refreshes the fields selected by changeDescription and returns flags for those whose
        /// value actually changed. A null or empty changeDescription selects every field.
        /// updateDeviceState names each host call just before it is made, so callers can report
        /// where an exception happened, and ends as "UpdateDevice Success".
        /// </summary>
        internal DeviceChange UpdateDevice(AlbeRixPluginBase plugin, IHSApplication hsApplication,
            DeviceClass device, string tagPrefix, ReadControlsEnum readControls,
            HashSet<string> changeDescription, ref string updateDeviceState)
        {
            var deviceChange = DeviceChange.None;
            DeviceChange process;

            // Each known host property name adds one flag. No name maps to Relationships,
            // VirtualDevice, Controls, Tags or ExcludedTags, so a filtered update never refreshes
            // those; only a full update reads them.
            if (changeDescription != null && changeDescription.Count > 0)
            {
                process = DeviceChange.None;
                foreach (var change in changeDescription)
                    switch (change)
                    {
                        case "AdditionalDisplayData":
                            process |= DeviceChange.AssociatedDevices;
                            break;
                        case "Address":
                            process |= DeviceChange.Address;
                            break;
                        case "Can_Dim":
                            process |= DeviceChange.CanDim;
                            break;
                        case "Dev_Type_String":
                            process |= DeviceChange.DeviceTypeString;
                            break;
                        case "DeviceType":
                            process |= DeviceChange.DeviceType;
                            break;
                        case "Image":
                            process |= DeviceChange.Image;
                            break;
                        case "ImageLarge":
                            process |= DeviceChange.ImageLarge;
                            break;
                        case "Interface":
                            process |= DeviceChange.Interface;
                            break;
                        case "Location":
                            process |= DeviceChange.Location1;
                            break;
                        case "Location2":
                            process |= DeviceChange.Location2;
                            break;
                        case "Misc":
                            process |= DeviceChange.Misc;
                            break;
                        case "Name":
                            process |= DeviceChange.Name;
                            break;
                        case "Ref":
                            process |= DeviceChange.Ref;
                            break;
                        case "Status_Support":
                            process |= DeviceChange.StatusSupport;
                            break;
                        case "UserNote":
                            process |= DeviceChange.UserNote;
                            break;
                        // An unknown name turns this into a full refresh; later names OR into the
                        // already full mask and keep it full.
                        default:
                            Console.WriteLine("***** Unimplimented device change filter: {0}", change);
                            process = (DeviceChange) int.MaxValue;
                            break;
                    }
            }
            else
            {
                // int.MaxValue sets every flag bit, so every block below runs.
                process = (DeviceChange) int.MaxValue;
            }

            IHSApplication HS = null;

            if ((process & DeviceChange.Ref) != 0)
            {
                updateDeviceState = "get_Ref";
                var refId = device.get_Ref(HS);
                if (ReferenceId != refId)
                {
                    ReferenceId = refId;
                    deviceChange |= DeviceChange.Ref;
                }
            }

            updateDeviceState = "get_Last_Change";
            LastChange = device.get_Last_Change(HS);
            if ((process & DeviceChange.Name) != 0)
            {
                updateDeviceState = "get_Name";
                var name = Utilities.SafeString(device.get_Name(HS)).Trim();
                // Case-insensitive comparison: a host name "LAMP" against a stored "Lamp" is not a
                // change, and Name stays "Lamp".
                if (string.Compare(Name, name, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    deviceChange |= DeviceChange.Name;
                    Name = name;
                }
            }

            if ((process & DeviceChange.Location1) != 0)
            {
                updateDeviceState = "get_Location";
                var location1 = Utilities.SafeString(device.get_Location(HS)).Trim();
                if (string.Compare(Location1, location1, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    deviceChange |= DeviceChange.Location1;
                    Location1 = string.Intern(location1);
                }
            }

            if ((process & DeviceChange.Location2) != 0)
            {
                updateDeviceState = "get_Location2";
                var location2 = Utilities.SafeString(device.get_Location2(HS)).Trim();
                if (string.Compare(Location2, location2, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    deviceChange |= DeviceChange.Location2;
                    Location2 = string.Intern(location2);
                }
            }

            if ((process & DeviceChange.Interface) != 0)
            {
                updateDeviceState = "get_Interface";
                var interfaceName = Utilities.SafeString(device.get_Interface(HS)).Trim();
                if (string.Compare(InterfaceName, interfaceName, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    deviceChange |= DeviceChange.Interface;
                    InterfaceName = string.Intern(interfaceName);
                }
            }

            if ((process & DeviceChange.Address) != 0)
            {
                updateDeviceState = "get_Address";
                var address = Utilities.SafeString(device.get_Address(HS)).Trim();
                if (string.Compare(Address, address, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    deviceChange |= DeviceChange.Address;
                    Address = address;
                }
            }

            if ((process & DeviceChange.DeviceTypeString) != 0)
            {
                updateDeviceState = "get_Device_Type_String";
                var deviceTypeString = Utilities.SafeString(device.get_Device_Type_String(HS)).Trim();
                if (string.Compare(DeviceTypeString, deviceTypeString, StringComparison.InvariantCultureIgnoreCase) !=
                    0)
                {
                    deviceChange |= DeviceChange.DeviceTypeString;
                    DeviceTypeString = deviceTypeString;
                }
            }

            if ((process & DeviceChange.DeviceType) != 0)
            {
                updateDeviceState = "get_DeviceType_Get";
                var deviceTypeInfo = device.get_DeviceType_Get(HS);
                if (!CompareDeviceTypeInfo(DeviceTypeInfo, deviceTypeInfo))
                {
                    deviceChange |= DeviceChange.DeviceType;
                    DeviceTypeInfo = deviceTypeInfo;
                }
            }

            if ((process & DeviceChange.CanDim) != 0)
            {
                updateDeviceState = "get_Can_Dim";
                var canDim = device.get_Can_Dim(HS);
                if (CanDim != canDim)
                {
                    deviceChange |= DeviceChange.CanDim;
                    CanDim = canDim;
                }
            }

            if ((process & DeviceChange.Misc) != 0)
            {
                updateDeviceState = "MISC_Check";
                // Rebuilt from zero by probing every dvMISC value, so a flag cleared on the host
                // is cleared here too.
                uint miscStartBits = 0;
                foreach (dvMISC value in Enum.GetValues(typeof(dvMISC)))
                    if (device.MISC_Check(HS, value))
                        miscStartBits |= Convert.ToUInt32(value);
                if (Misc != miscStartBits)
                {
                    deviceChange |= DeviceChange.Misc;
                    Misc = miscStartBits;
                }
            }

            // Relationship must be read before associated devices, because the next block decides
            // from it whether to fetch them. A filtered update such as AdditionalDisplayData alone
            // relies on the Relationship stored by an earlier full update.
            if ((process & DeviceChange.Relationships) != 0)
            {
                updateDeviceState = "get_Relationship";
                var rel = device.get_Relationship(HS);
                if (Relationship != rel)
                {
                    deviceChange |= DeviceChange.Relationships;
                    Relationship = rel;
                }
            }

            if ((process & DeviceChange.AssociatedDevices) != 0)
            {
                // Only children, root parents and indeterminate devices keep associations. Any
                // other relationship resets the list to the empty array, which is reported as a
                // change only when the stored list was not already empty.
                if (Relationship == eRelationship.Child || Relationship == eRelationship.Parent_Root ||
                    Relationship == eRelationship.Indeterminate)
                {
                    updateDeviceState = "get_AssociatedDevices";
                    var assocDevices = device.get_AssociatedDevices(HS);
                    if (!Compare.CompareItems(AssociatedDevices, assocDevices))
                    {
                        deviceChange |= DeviceChange.AssociatedDevices;
                        AssociatedDevices = assocDevices;
                    }
                }
                else if (!Compare.CompareItems(AssociatedDevices, EMPTY_INT_ARRAY))
                {
                    deviceChange |= DeviceChange.AssociatedDevices;
                    AssociatedDevices = EMPTY_INT_ARRAY;
                }
            }

            // Any of the three flags rereads the note and rebuilds tags. UserNote must be assigned
            // before ProcessUserNote, which parses the stored value. Unlike the other strings, the
            // note is compared case-sensitively.
            if ((process & (DeviceChange.UserNote | DeviceChange.Tags | DeviceChange.ExcludedTags)) != 0)
            {
                updateDeviceState = "get_UserNote";
                var userNote = Utilities.SafeString(device.get_UserNote(HS));
                if (string.Compare(UserNote, userNote) != 0)
                {
                    deviceChange |= DeviceChange.UserNote;
                    UserNote = userNote;
                }

                // Tags and ExcludedTags flags come only from ProcessUserNote, which reports them
                // when the derived sets differ from the stored ones.
                deviceChange |= ProcessUserNote(plugin, tagPrefix);
            }

            if ((process & DeviceChange.VirtualDevice) != 0)
            {
                updateDeviceState = "IsPluginVirtualTagDevice";
                string virtualDevice;
                // When the device no longer qualifies (interface changed or address blanked),
                // VirtualDevice is reset to null and that is reported as a change.
                if (IsPluginVirtualTagDevice(plugin, HS, device, out virtualDevice))
                {
                    if (string.Compare(VirtualDevice, virtualDevice, StringComparison.InvariantCulture) != 0)
                    {
                        deviceChange |= DeviceChange.VirtualDevice;
                        VirtualDevice = virtualDevice;
                    }
                }
                else
                {
                    if (VirtualDevice != null)
                    {
                        deviceChange |= DeviceChange.VirtualDevice;
                        VirtualDevice = null;
                    }
                }
            }

            if ((process & DeviceChange.Controls) != 0)
            {
                updateDeviceState = "ReadControls";
                // Falls back to the plugin's host when none was passed. TimeSpan.MinValue is not
                // MaxValue, so existing controls get Expire(TimeSpan.MinValue) before the read.
                deviceChange |= ReadControls(hsApplication ?? plugin.HsApplication, readControls, TimeSpan.MinValue)
                    ? DeviceChange.Controls
                    : DeviceChange.None;
            }

            // Image flags are not compared with anything; requesting them always reports them as
            // changed.
            if ((process & DeviceChange.Image) != 0) deviceChange |= DeviceChange.Image;

            if ((process & DeviceChange.ImageLarge) != 0) deviceChange |= DeviceChange.ImageLarge;

            updateDeviceState = "UpdateDevice Success";

            // Mark this as dirty if any work was done in this function
            IsDirty |= deviceChange != DeviceChange.None;
            return deviceChange;
        }

        /// <summary>
        /// Equality over the three numeric fields and the three descriptions, with the descriptions
        /// compared case-sensitively. Two nulls are equal; one null is not.
        /// </summary>
        private static bool CompareDeviceTypeInfo(DeviceTypeInfo dt1, DeviceTypeInfo dt2)
        {
            if (dt1 == null && dt2 == null) return true;

            if (dt1 == null || dt2 == null) return false;

            if (dt1.Device_Type != dt2.Device_Type) return false;

            if (dt1.Device_API != dt2.Device_API) return false;

            if (dt1.Device_SubType != dt2.Device_SubType) return false;

            if (string.Compare(dt1.Device_Type_Description, dt2.Device_Type_Description) != 0) return false;

            if (string.Compare(dt1.Device_API_Description, dt2.Device_API_Description) != 0) return false;

            if (string.Compare(dt1.Device_SubType_Description, dt2.Device_SubType_Description) != 0) return false;

            return true;
        }

        /// <summary>
        /// Parses whitespace-separated tokens of UserNote. A token starting with tagPrefix is a
        /// tag, and one starting with tagPrefix followed by '!' is an excluded tag. With prefix
        /// "#", the note "#Kitchen #!Hall #Hall" gives Tags {Kitchen} and ExcludedTags {Hall}. A
        /// null prefix changes nothing and returns None. UserNote must be non-null.
        /// </summary>
        internal DeviceChange ProcessUserNote(AlbeRixPluginBase plugin, string tagPrefix)
        {
            DeviceChange result = DeviceChange.None;

            if (tagPrefix != null)
            {
                ISet<string> newTags = EMPTY_SET_STRING;
                ISet<string> newExcludedTags = EMPTY_SET_STRING;

                // An empty note leaves both sets as the shared empty sentinel, which clears any
                // tags stored before.
                if (UserNote.Length > 0)
                {
                    var tagPrefixExcluded = tagPrefix + "!";
                    // A null separator array splits on whitespace, so tags cannot contain spaces.
                    // Runs of spaces yield empty tokens, which the length check skips.
                    var lines = UserNote.Split((char[]) null);
                    foreach (var line in lines)
                        if (line.Length >= 2 && line.StartsWith(tagPrefix, StringComparison.CurrentCulture))
                            if (line.StartsWith(tagPrefixExcluded, StringComparison.CurrentCulture))
                            {
                                // The '!' counts in the stripped length: "#!Hall" becomes "Hall".
                                var strippedTag = line.Substring(tagPrefix.Length + 1);
                                // IsValidTagName decides; an invalid name is dropped without
                                // notice.
                                if (plugin.IsValidTagName(tagPrefix, strippedTag))
                                {
                                    // Replaces the shared sentinel before the first Add so the
                                    // static set is never modified.
                                    if (ReferenceEquals(newExcludedTags, EMPTY_SET_STRING))
                                        newExcludedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    newExcludedTags.Add(strippedTag);
                                }
                            }
                            else
                            {
                                var strippedTag = line.Substring(tagPrefix.Length);
                                // An inclusion is skipped when the same tag, ignoring case, was
                                // already excluded earlier in the note; an exclusion further on is
                                // handled by ExceptWith below.
                                if (plugin.IsValidTagName(tagPrefix, strippedTag))
                                    if (!newExcludedTags.Contains(strippedTag))
                                    {
                                        if (ReferenceEquals(newTags, EMPTY_SET_STRING))
                                            newTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                        newTags.Add(strippedTag);
                                    }
                            }

                    // An exclusion later in the note drops the tag as well.
                    newTags.ExceptWith(newExcludedTags);
                }

                // On a difference the new set replaces the stored one, and that set may be the
                // shared empty sentinel.
                if (!Compare.CompareItems(Tags, newTags))
                {
                    result |= DeviceChange.Tags;
                    Tags = newTags;
                }

                if (!Compare.CompareItems(ExcludedTags, newExcludedTags))
                {
                    result |= DeviceChange.ExcludedTags;
                    ExcludedTags = newExcludedTags;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the cached controls, rebinds them to the given host and expires what is older
        /// than expirationTime. When nothing is cached, a lazy on-demand placeholder is created,
        /// but only if a host is given. Otherwise null is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ControlInfo GetControls(IHSApplication Hs, TimeSpan expirationTime)
        {
            if (Controls == null)
            {
                if (Hs != null)
                    ReadControls(Hs, ReadControlsEnum.OnDemmand, expirationTime);
            }
            else
            {
                // The cached object is rebound to the given host on every call, including a null
                // host; MaxValue skips expiry.
                Controls.HSApplication = Hs;
                if (expirationTime != TimeSpan.MaxValue) Controls.Expire(expirationTime);
            }

            return Controls;
        }

        /// <summary>
        /// Returns true only when a newly built ControlInfo differs from the stored one, or none
        /// was stored; it then replaces the stored one and sets IsDirty. PreRead and LazyRead read
        /// from the host. OnDemmand only installs an empty placeholder and returns false. With any
        /// other value nothing is built when no controls are cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal bool ReadControls(IHSApplication Hs, ReadControlsEnum readControls, TimeSpan expirationTime)
        {
            // Existing controls are rebound and expired first, the same as in GetControls.
            if (Controls != null)
            {
                Controls.HSApplication = Hs;
                if (expirationTime != TimeSpan.MaxValue) Controls.Expire(expirationTime);
            }

            var processControls = false;

            switch (readControls)
            {
                case ReadControlsEnum.PreRead:
                case ReadControlsEnum.LazyRead:
                    processControls = true;
                    break;
                case ReadControlsEnum.OnDemmand:
                    // The placeholder carries only the host and reference id, and an existing
                    // ControlInfo is kept. Returning false leaves IsDirty untouched.
                    if (Controls == null) Controls = new ControlInfo(Hs, ReferenceId, null, null, null);
                    return false;
            }

            ControlInfo newControls = null;

            try
            {
                // When controls are cached, the new object is built from the cached lists without
                // any host call, whatever the mode.
                if (Controls != null)
                {
                    newControls = new ControlInfo(Hs, ReferenceId,
                        Controls._AllControls, Controls._SingleRangeControls, Controls._StatusPairs);
                }
                else
                {
                    // The first call asks the host for single-range entries. If none of them is
                    // flagged SingleRangeEntry, the same array serves as the full list and no
                    // second call is made.
                    var singleRangeControls = processControls
                        ? Hs.CAPIGetControlEx(ReferenceId, true)
                        : null;

                    var hasSingleRangeControls = false;

                    if (processControls)
                        for (var i = 0; i < singleRangeControls.Length; i++)
                        {
                            if (!singleRangeControls[i].SingleRangeEntry) continue;

                            hasSingleRangeControls = true;
                            break;
                        }

                    // Example: if the second of three returned entries is a single-range entry,
                    // the scan stops there and the full list is fetched again with
                    // singleRangeEntry false.
                    var allControls = processControls
                        ? hasSingleRangeControls
                            ? Hs.CAPIGetControlEx(ReferenceId, false)
                            : singleRangeControls
                        : null;

                    // Fetched even when processControls is false, although the result is then
                    // discarded.
                    var multiStatePiars = Hs.DeviceVSP_GetAllStatus(ReferenceId);


                    newControls = processControls
                        ? new ControlInfo(Hs, ReferenceId, allControls, singleRangeControls, multiStatePiars)
                        : null;
                }
            }
            catch (Exception)
            {
            }

            // An exception while reading leaves newControls null, which is reported as no change.
            if (newControls == null) return false;

            var deviceChange = false;
            // A difference in any of the three lists replaces the whole ControlInfo.
            if (Controls == null ||
                !Compare.CompareItems(Controls.AllControls, newControls.AllControls) ||
                !Compare.CompareItems(Controls.SingleRangeControls, newControls.SingleRangeControls) ||
                !Compare.CompareItems(Controls.StatusPairs, newControls.StatusPairs)
            )
            {
                deviceChange = true;
                Controls = newControls;
            }

            IsDirty = IsDirty || deviceChange;
            return deviceChange;
        }

        /// <summary>
        /// Copies the host array into a new list; returns null when the host returns null or
        /// throws.
        /// </summary>
        private IList<CAPIControl> CAPIGetControlEx(IHSApplication Hs, int refernceId, bool singleRangeEntry)
        {
            try
            {
                var controls = Hs.CAPIGetControlEx(refernceId, singleRangeEntry);

                if (controls != null)
                    return new List<CAPIControl>(controls);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Copies the host's status pairs into a new list; returns null when the host returns null
        /// or throws.
        /// </summary>
        private IList<VSPair> DeviceVSP_GetAllStatus(IHSApplication Hs, int refernceId)
        {
            try
            {
                var VSPairList = Hs.DeviceVSP_GetAllStatus(refernceId);

                if (VSPairList != null)
                    return new List<VSPair>(VSPairList);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// After this, GetControls with a host creates a fresh on-demand placeholder.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ClearControls()
        {
            Controls = null;
        }

        /// <summary>
        /// True when the device's interface equals the plugin name ignoring case and its address is
        /// not blank; the address is then returned as tag. A null device or a
        /// NullReferenceException yields false.
        /// </summary>
        private bool IsPluginVirtualTagDevice(AlbeRixPluginBase plugin, IHSApplication hs,
            DeviceClass dv, out string tag)
        {
            tag = null;

            if (dv == null) return false;

            try
            {
                if (string.Compare(dv.get_Interface(hs), plugin.PluginName, StringComparison.InvariantCultureIgnoreCase) ==
                    0)
                {
                    tag = dv.get_Address(hs);
                    // On false from here, tag holds the blank address; UpdateDevice ignores tag in
                    // that case.
                    return !string.IsNullOrWhiteSpace(tag);
                }
            }
            catch (NullReferenceException)
            {
            }
            return false;
        }

        /// <summary>
        /// Composes FullName, DecoratedFullName, DecoratedFullNameAndType and LocationName, and
        /// returns FullName. Example with bUseLocation2 true, bLocationFirst false, Location2 "Up",
        /// Location1 "Kitchen" and Name "Lamp": FullName "Up Kitchen Lamp", DecoratedFullName "[Up,
        /// Kitchen] Lamp", LocationName "Up, Kitchen".
        /// </summary>
        internal string BuildFullName(DeviceInfoCache deviceInfoCache, bool bUseLocation2, bool bLocationFirst)
        {
            // locationB is printed first. Without Location2 only Location1 is used. With it,
            // bLocationFirst true gives Location1 then Location2, and false gives Location2 then
            // Location1.
            var locationA = bUseLocation2
                ? !bLocationFirst ? Location1 : Location2
                : Location1;

            var locationB = bUseLocation2
                ? !bLocationFirst ? Location2 : Location1
                : "";

            var fullName = new StringBuilder();
            var decoratedName = new StringBuilder();
            var locationName = new StringBuilder();

            // The bracket opened here is closed after locationA, or by the else branch when
            // locationA is empty, giving "[Up]".
            if (locationB.Length > 0)
            {
                fullName.Append(locationB);

                decoratedName.Append('[');
                decoratedName.Append(locationB);

                locationName.Append(locationB);
            }

            if (locationA.Length > 0)
            {
                if (fullName.Length > 0) fullName.Append(' ');
                fullName.Append(locationA);

                if (decoratedName.Length == 0)
                    decoratedName.Append('[');
                else
                    decoratedName.Append(", ");
                decoratedName.Append(locationA);
                decoratedName.Append(']');

                if (locationName.Length > 0) locationName.Append(", ");
                locationName.Append(locationA);
            }
            else if (decoratedName.Length > 0)
                decoratedName.Append(']');

            var name = Name;
            // For a child, the first associated device other than itself that the cache returns is
            // used, and the loop stops there. An empty name on that device stops the search with
            // no decoration.
            if (Relationship == eRelationship.Child)
                foreach (var assocId in AssociatedDevices)
                    if (assocId != ReferenceId)
                    {
                        var assocDevice = deviceInfoCache.GetDeviceInfo(assocId);

                        if (assocDevice != null)
                        {
                            if (assocDevice.Name.Length <= 0) break;

                            var separators = new[] {'.', ':', '-'};
                            // Only the text before the first '.', ':' or '-' is compared. Example:
                            // an associated "Thermostat-Main" and own name "Thermostat Temp" give
                            // the part "Thermostat", so the decorated name gets "(Thermostat-Main)
                            // Temp" while FullName keeps "Thermostat Temp".
                            var nameParts = assocDevice.Name.Split(separators, 2);
                            if (Name.StartsWith(nameParts[0], StringComparison.OrdinalIgnoreCase))
                            {
                                if (decoratedName.Length > 0) decoratedName.Append(' ');
                                decoratedName.Append('(').Append(assocDevice.Name).Append(')');

                                name = Name.Substring(nameParts[0].Length).Trim();
                                break;
                            }

                            // With no shared prefix, the associated name is still shown in
                            // parentheses and the full own name follows.
                            if (decoratedName.Length > 0) decoratedName.Append(' ');
                            decoratedName.Append('(').Append(assocDevice.Name).Append(')');

                            break;
                        }
                    }

            // FullName always uses the full Name; only the decorated names use the shortened one.
            if (Name.Length > 0)
            {
                if (fullName.Length > 0) fullName.Append(' ');
                fullName.Append(Name);
            }

            if (name.Length > 0)
            {
                if (decoratedName.Length > 0) decoratedName.Append(' ');
                decoratedName.Append(name);
            }

            FullName = fullName.ToString();
            DecoratedFullName = decoratedName.ToString();

            // The type suffix goes only into DecoratedFullNameAndType, which is taken from the
            // same builder after DecoratedFullName was captured.
            if (!string.IsNullOrWhiteSpace(DeviceTypeString))
                decoratedName.Append(" {")
                    .Append(DeviceTypeString)
                    .Append('}');

            DecoratedFullNameAndType = decoratedName.ToString();

            LocationName = locationName.ToString();

            return FullName;
        }

        /// <summary>
        /// Own-device locations apply the rule to this device. Sibling locations, only for a child,
        /// take each associated device other than itself and test that device's associations, where
        /// CheckAssociatedDevices skips this device. Every other location tests this device's own
        /// associations.
        /// </summary>
        public bool Match(TagRule tagRule, DeviceInfoCache deviceInfoCache)
        {
            switch (tagRule.MatchLocation)
            {
                case TagRuleMatchLocation.FullName:
                case TagRuleMatchLocation.Name:
                case TagRuleMatchLocation.Location1:
                case TagRuleMatchLocation.Location2:
                case TagRuleMatchLocation.InterfaceName:
                case TagRuleMatchLocation.DeviceType:
                case TagRuleMatchLocation.OtherTags:
                case TagRuleMatchLocation.OtherTagsByNotes:
                case TagRuleMatchLocation.OtherTagsByRules:

                    return ApplyRule(deviceInfoCache, this, tagRule);
                default:

                    var matchFromChild = false;

                    switch (tagRule.MatchLocation)
                    {
                        case TagRuleMatchLocation.SiblingFullName:
                        case TagRuleMatchLocation.SiblingName:
                        case TagRuleMatchLocation.SiblingLocation1:
                        case TagRuleMatchLocation.SiblingLocation2:
                        case TagRuleMatchLocation.SiblingInterfaceName:
                        case TagRuleMatchLocation.SiblingDeviceType:
                        case TagRuleMatchLocation.SiblingOtherTags:
                        case TagRuleMatchLocation.SiblingOtherTagsByNotes:
                        case TagRuleMatchLocation.SiblingOtherTagsByRules:

                            matchFromChild = true;
                            break;
                    }

                    if (!matchFromChild) return CheckAssociatedDevices(tagRule, deviceInfoCache, AssociatedDevices);

                    if (Relationship == eRelationship.Child)
                        foreach (var assocId in AssociatedDevices)
                            if (assocId != ReferenceId)
                            {
                                var assocDevice = deviceInfoCache.GetDeviceInfo(assocId);
                                if (assocDevice != null &&
                                    CheckAssociatedDevices(tagRule, deviceInfoCache, assocDevice.AssociatedDevices))
                                    return true;
                            }

                    return false;
            }
        }

        /// <summary>
        /// True when the rule matches any listed device other than this one. A null or empty list,
        /// or ids missing from the cache, give false.
        /// </summary>
        private bool CheckAssociatedDevices(TagRule tagRule, DeviceInfoCache deviceInfoCache, int[] devices)
        {
            if (devices == null) return false;

            foreach (var deviceId in devices)
                if (deviceId != ReferenceId)
                {
                    var deviceInfo = deviceInfoCache.GetDeviceInfo(deviceId);
                    if (deviceInfo != null && ApplyRule(deviceInfoCache, deviceInfo, tagRule))
                        return true;
                }

            return false;
        }

        /// <summary>
        /// Unknown location or match type and blank criteria return false before Not is applied, so
        /// a negated rule without criteria still never matches. The Parent, Child and Sibling
        /// variants read the same field as the plain one; Match decides which device is passed in.
        /// </summary>
        private static bool ApplyRule(DeviceInfoCache deviceInfoCache, DeviceInfo deviceInfo, TagRule tagRule)
        {
            if (tagRule.MatchLocation == TagRuleMatchLocation.Unknown || tagRule.MatchType == TagRuleMatchType.Unknown)
                return false;

            if (string.IsNullOrWhiteSpace(tagRule.Criteria)) return false;

            var result = false;
            switch (tagRule.MatchLocation)
            {
                case TagRuleMatchLocation.FullName:
                case TagRuleMatchLocation.ParentFullName:
                case TagRuleMatchLocation.ChildFullName:
                case TagRuleMatchLocation.SiblingFullName:

                    result = ApplyMatchType(tagRule.Criteria, deviceInfo.FullName, tagRule);
                    break;
                case TagRuleMatchLocation.Name:
                case TagRuleMatchLocation.ParentName:
                case TagRuleMatchLocation.ChildName:
                case TagRuleMatchLocation.SiblingName:

                    result = ApplyMatchType(tagRule.Criteria, deviceInfo.Name, tagRule);
                    break;
                case TagRuleMatchLocation.Location1:
                case TagRuleMatchLocation.ParentLocation1:
                case TagRuleMatchLocation.ChildLocation1:
                case TagRuleMatchLocation.SiblingLocation1:

                    result = ApplyMatchType(tagRule.Criteria, deviceInfo.Location1, tagRule);
                    break;
                case TagRuleMatchLocation.Location2:
                case TagRuleMatchLocation.ParentLocation2:
                case TagRuleMatchLocation.ChildLocation2:
                case TagRuleMatchLocation.SiblingLocation2:

                    result = ApplyMatchType(tagRule.Criteria, deviceInfo.Location2, tagRule);
                    break;
                case TagRuleMatchLocation.InterfaceName:
                case TagRuleMatchLocation.ParentInterfaceName:
                case TagRuleMatchLocation.ChildInterfaceName:
                case TagRuleMatchLocation.SiblingInterfaceName:

                    result = ApplyMatchType(tagRule.Criteria, deviceInfo.InterfaceName, tagRule);
                    break;
                case TagRuleMatchLocation.DeviceType:
                case TagRuleMatchLocation.ParentDeviceType:
                case TagRuleMatchLocation.ChildDeviceType:
                case TagRuleMatchLocation.SiblingDeviceType:

                    result = ApplyMatchType(tagRule.Criteria, deviceInfo.DeviceTypeString, tagRule);
                    break;
                case TagRuleMatchLocation.OtherTags:
                case TagRuleMatchLocation.ParentOtherTags:
                case TagRuleMatchLocation.ChildOtherTags:
                case TagRuleMatchLocation.SiblingOtherTags:

                    // All tags the cache knows for the device; the ByNotes variants use
                    // TagTypeEnum.Device, and the ByRules variants use TagTypeEnum.Rule.
                    result = OtherTagMatch(deviceInfoCache.GetDeviceTags(deviceInfo.ReferenceId, TagTypeEnum.All),
                        tagRule);
                    break;
                case TagRuleMatchLocation.OtherTagsByNotes:
                case TagRuleMatchLocation.ParentOtherTagsByNotes:
                case TagRuleMatchLocation.ChildOtherTagsByNotes:
                case TagRuleMatchLocation.SiblingOtherTagsByNotes:

                    result = OtherTagMatch(deviceInfoCache.GetDeviceTags(deviceInfo.ReferenceId, TagTypeEnum.Device),
                        tagRule);
                    break;
                case TagRuleMatchLocation.OtherTagsByRules:
                case TagRuleMatchLocation.ParentOtherTagsByRules:
                case TagRuleMatchLocation.ChildOtherTagsByRules:
                case TagRuleMatchLocation.SiblingOtherTagsByRules:

                    result = OtherTagMatch(deviceInfoCache.GetDeviceTags(deviceInfo.ReferenceId, TagTypeEnum.Rule),
                        tagRule);
                    break;
            }

            // Not inverts only a rule that got past the checks at the top, for example turning an
            // empty tag set into a match.
            return tagRule.Not ? !result : result;
        }

        /// <summary>
        /// True when any tag satisfies the match type; an empty set gives false.
        /// </summary>
        private static bool OtherTagMatch(ISet<string> tags, TagRule tagRule)
        {
            foreach (var tag in tags)
                if (ApplyMatchType(tagRule.Criteria, tag, tagRule))
                    return true;
            return false;
        }

        /// <summary>
        /// Every mode ignores case, all but Wildcard by upper-casing both strings; matchData and
        /// critera must be non-null. Example: Contains with criteria "lamp" matches "Desk LAMP".
        /// </summary>
        private static bool ApplyMatchType(string critera, string matchData, TagRule tagRule)
        {
            switch (tagRule.MatchType)
            {
                case TagRuleMatchType.Exact:
                    if (
                        string.Compare(matchData.ToUpper(),
                            critera.ToUpper()) != 0) return false;
                    return true;
                case TagRuleMatchType.Contains:

                    return matchData.ToUpper().Contains(critera.ToUpper());
                case TagRuleMatchType.StartsWith:

                    return matchData.ToUpper().StartsWith(critera.ToUpper(), StringComparison.InvariantCultureIgnoreCase);
                case TagRuleMatchType.EndsWith:

                    return matchData.ToUpper().EndsWith(critera.ToUpper(), StringComparison.InvariantCultureIgnoreCase);
                case TagRuleMatchType.Wildcard:

                    // Uses the Visual Basic Like operator with text comparison, so '*', '?', '#'
                    // and bracket lists apply and case is ignored; "Kitchen*" matches "kitchen
                    // lamp".
                    return LikeOperator.LikeString(matchData, critera, CompareMethod.Text);
            }

            // An unlisted match type gives false.
            return false;
        }

        /// <summary>
        /// Collects the device's value/graphic pairs by probing values one by one, since only their
        /// count is asked from the host. Returns true when the number found equals DeviceVGP_Count.
        /// With a count of zero it returns true and leaves pairs null, so callers must handle null.
        /// </summary>
        public bool GetDeviceGraphics(AlbeRixPluginBase plugin, out List<KeyValuePair<VGPair,string>> pairs)
        {
            // Each row is a start value, a step and a limit of consecutive misses for one sweep.
            // The first row probes -10, -9, -8 and so on upward until 311 probes in a row find
            // nothing.
            double[,] searchValues =
                {
                    {-10, 1, 311},
                    {1000, 1, 100},
                    {-11, -1, 289},
                    {0, 0.1, 500}
                };
            pairs = null;
            // Shared by all sweeps, so a pair found by one sweep is skipped by the next.
            ISet<double> checkedValues = new HashSet<double>();
            var graphicsCount = plugin.HsApplication.DeviceVGP_Count(ReferenceId);

            if (graphicsCount == 0) return true;

            var subSearchLists = new List<Tuple<double, double, int>>();
            var vspList = plugin.HsApplication.DeviceVSP_GetAllStatus(ReferenceId);
            // Seeded searches run first: each status pair's value, or its range start, is probed
            // with step 1 and one allowed miss before the fixed sweeps.
            for (var vi = 0; vi < vspList.Length; vi++)
                subSearchLists.Add(
                    new Tuple<double, double, int>(vspList[vi].PairType==VSVGPairType.SingleValue? vspList[vi].Value:vspList[vi].RangeStart, 1, 1));

            for (var si = 0; si < searchValues.GetLength(0); si++)
                subSearchLists.Add(
                    new Tuple<double, double, int>(searchValues[si, 0], searchValues[si, 1], (int) searchValues[si, 2]));

            pairs = new List<KeyValuePair<VGPair, string>>();
            var foundGraphics = 0;

            foreach (var subSerarch in subSearchLists)
            {
                // Each sweep gets only the number still missing as its budget, and the loop stops
                // once all are found.
                foundGraphics += CheckSubRange(plugin, ref checkedValues, subSerarch.Item1, subSerarch.Item2, subSerarch.Item3,
                    graphicsCount - foundGraphics, ref pairs);
                if (foundGraphics >= graphicsCount) break;
            }

            // A mismatch is written to the console with the device name, id and both counts.
            if (foundGraphics!=graphicsCount) Console.WriteLine("Device {0} ID {1} expected {2} found {3}", FullName, ReferenceId, graphicsCount,foundGraphics);

            return foundGraphics == graphicsCount;
        }

        /// <summary>
        ///     Will search slowly for a device graphic.  Use this method to find values not already in a VSPS or VGPS
        /// </summary>
        /// <param name="plugin"></param>
        /// <param name="checkedValues"></param>
        /// <param name="searchPoint"></param>
        /// <param name="searchIncrement"></param>
        /// <param name="maxAttempts"></param>
        /// <param name="graphicsCount">Maximum number of expected device graphics</param>
        /// <returns></returns>
        private int CheckSubRange(AlbeRixPluginBase plugin, ref ISet<double> checkedValues,
            double searchPoint, double searchIncrement, int maxAttempts, int graphicsCount, ref List<KeyValuePair<VGPair, string>> pairs)
        {
            // Walks from searchPoint by searchIncrement. Every hit resets the miss counter, and
            // the walk continues past the end of a range; a probe that lands in a range collected
            // before steps over it, so a range is collected once. Values already collected are
            // skipped without counting as an attempt. For example, start -10 and step 1 probe
            // -10, -9, and so on. A hit on the range 0..5 continues the walk at 6.
            var attempts = 0;
            var foundGraphics = 0;
            // Stops after maxAttempts misses in a row or once graphicsCount pairs were collected,
            // whichever comes first.
            while (attempts < maxAttempts && foundGraphics < graphicsCount)
            {
                if (checkedValues.Contains(searchPoint))
                {
                    searchPoint = IncrementSearch(searchPoint, searchIncrement);
                    continue;
                }

                var graphic = plugin.HsApplication.DeviceVGP_Get(ReferenceId, searchPoint);
                if (graphic == null)
                {
                    attempts++;
                    searchPoint = IncrementSearch(searchPoint, searchIncrement);
                    continue;
                }

                // A range collected before is stepped over, not collected again.
                if (graphic.PairType != VSVGPairType.SingleValue && checkedValues.Contains(graphic.RangeStart))
                {
                    // With a negative step the walk continues below the range start instead: a
                    // probe of 3 hitting the collected range 0..5 with step -1 continues at -1.
                    searchPoint = IncrementSearch(searchIncrement > 0 ? graphic.RangeEnd : graphic.RangeStart, searchIncrement);
                    continue;
                }

                // The graphic is fetched by the pair's value, or by the range start for a range.
                pairs.Add(
                    new KeyValuePair<VGPair, string>(graphic,
                        plugin.HsApplication.DeviceVGP_GetGraphic(ReferenceId, graphic.PairType == VSVGPairType.SingleValue? graphic.Value: graphic.RangeStart)));
                foundGraphics++;
                double lastSearchPoint;
                if (graphic.PairType == VSVGPairType.SingleValue)
                {
                    checkedValues.Add(graphic.Value);
                    lastSearchPoint = graphic.Value;
                }
                else
                {
                    checkedValues.Add(graphic.RangeStart);
                    lastSearchPoint = graphic.RangeEnd;
                }

                searchPoint = IncrementSearch(lastSearchPoint, searchIncrement);
                attempts = 0;
            }

            return foundGraphics;
        }

        /// <summary>
        ///     If your search increment is a float, small rounding errors will happen.  Correct the search point to avoid this
        ///     problem
        /// </summary>
        /// <param name="searchPoint"></param>
        /// <param name="searchIncrement"></param>
        /// <returns></returns>
        private double IncrementSearch(double searchPoint, double searchIncrement)
        {
            var result = searchPoint;
            result += searchIncrement;
            // Snaps near-integer results to the integer. Ten steps of 0.1 from 0 reach
            // 0.9999999999999999, which becomes 1, so later exact lookups in checkedValues see 1;
            // drift away from integers is left as it is.
            if (Math.Abs(result - Math.Round(result)) < .0001) result = (int) Math.Round(result);
            return result;
        }

        /// <summary>
        /// Returns the first associated device, in AssociatedDevices order, whose DeviceTypeString
        /// equals childDeviceTypeString exactly (case-sensitive). Unless matchInterfaces is false,
        /// its InterfaceName must also equal this one's. Only root parents are searched; any other
        /// relationship returns null.
        /// </summary>
        public DeviceInfo GetChildDevice(DeviceInfoCache deviceInfoCache, string childDeviceTypeString, bool matchInterfaces = true)
        {
            if (Relationship != eRelationship.Parent_Root) return null;

            foreach (var id in AssociatedDevices)
            {
                // Uses GetOrAddDevice here, not the GetDeviceInfo lookup used by the rule matching
                // and naming code.
                var device = deviceInfoCache.GetOrAddDevice(id);
                if ((!matchInterfaces || device.InterfaceName == InterfaceName) && device.DeviceTypeString == childDeviceTypeString)
                {
                    return device;
                }
            }

            return null;
        }
    }
}
