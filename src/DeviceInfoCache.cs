/*
 * Keeps an in-memory map of HomeSeer devices keyed by reference number. With a tag prefix, it also
 * keeps maps that link tags to device sets, to trigger and action controls, and to status pairs
 * for virtual devices; the tags come from device notes and from tag rules. ReadDevices fills the
 * map at startup. It first tries a cache file offered by a sibling plugin through
 * GetDeviceInfoCache, and otherwise walks HomeSeer's device enumerator; after that, AddDevice,
 * UpdateDevice and RemoveDevice keep the map current. ApplyTags rebuilds the non-serialized tag
 * indexes that the lookup and API methods read, so those return tag results only after it has run.
 * The object itself is saved to and loaded from a gzip-compressed BinaryFormatter file, and most
 * public members synchronize on the instance while ChangeCount rises with each change.
 */
using HomeSeerAPI;
using HomeSeerAPI.CAPI;
using Scheduler.Classes;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using VSPair = HomeSeerAPI.VSVGPairs.VSPair;

namespace AlbeRix
{
    /// <summary>
    /// Only fields without NonSerialized go into the cache file, including the backing fields of
    /// the auto-properties. Everything marked NonSerialized comes back with its default value after
    /// loading and must be rebuilt or supplied by the loading instance.
    /// </summary>
    [Serializable]
    public class DeviceInfoCache
    {
        /// <summary>
        /// Written into the cache file with the rest of the object, so a loaded instance carries
        /// the writer's value. DeserializeDeviceInfo and the peer handshake reject any cache whose
        /// value differs from this one.
        /// </summary>
        public readonly long serialVersionUID = 20190122000001L;
        /// <summary>
        /// First item of every GetDeviceInfoCache reply. A requester sending a different value gets
        /// only this item back.
        /// </summary>
        public readonly long apiVersion = 3;

        /// <summary>
        /// File name used for both saving and loading under Data and the plugin's name with spaces
        /// removed; IsDeviceInfoCachePath also requires this name on any path a peer supplies.
        /// </summary>
        public const string CacheFileName = "deviceinfo.cache";

        /// <summary>
        /// LoadFromCache grants FullTrust only to a startup load of a cache written at shutdown
        /// less than this many minutes earlier. For example, a snapshot 10 minutes old qualifies
        /// and one 20 minutes old does not.
        /// </summary>
        public readonly long CacheFullTrustAfterShutdownMinutes = 15;

        // The Constructor sets these fields only, so they don't need to be serialized
        [NonSerialized]
        protected AlbeRixPluginBase plugin;
        /// <summary>
        /// Read from the HomeSeer INI by ReadSettings and passed to BuildFullName, so changing
        /// either flag requires rebuilding every device's full name.
        /// </summary>
        [NonSerialized]
        protected bool bUseLocation2 = false;
        [NonSerialized]
        protected bool bLocationFirst = false;
        [NonSerialized]
        protected string location1Label;
        [NonSerialized]
        protected string location2Label;
        /// <summary>
        /// Set whenever the map or tags change. It is cleared by a successful save, by AdoptFields
        /// or through IsDirty. It is volatile because the lazy control-reading work item and
        /// callers on other threads read and write it.
        /// </summary>
        [NonSerialized]
        protected volatile bool cacheDirty = false;
        /// <summary>
        /// Chosen at construction. Because it is NonSerialized, a loaded copy sees the default, so
        /// DeserializeDeviceInfo checks the live instance's value rather than the loaded one's.
        /// </summary>
        [NonSerialized]
        public readonly ReadDevicesEnum PreReadDevices;
        [NonSerialized]
        public readonly ReadControlsEnum PreReadControls;
        /// <summary>
        /// When false, SaveToCache and LoadFromCache return at once. The copy constructor turns it
        /// off, so a copy never writes the cache file.
        /// </summary>
        [NonSerialized]
        protected bool useDiskCache;
        /// <summary>
        /// Progress of ReadDevices, reported to the status delegate and to peers in
        /// GetDeviceInfoCache. Peers are offered the file only once it reaches EnumerationComplete
        /// or LoadingControlsComplete.
        /// </summary>
        [NonSerialized]
        private ReadDevicesStatusEnum ReadDevicesStatus;

        /// <summary>
        /// Callback for ReadDevices progress. It receives the current stage, how many devices have
        /// been handled so far, and the reference and name of the device just handled, or 0 and
        /// null at stage boundaries.
        /// </summary>
        public delegate void InitializeationStatusDelegate(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, string currentDeviceName);

        #region API Functionality

        /// <summary>
        /// Sent in the peer handshake. A cache that tracks values refuses a peer snapshot made
        /// without tracking, while a cache that does not track accepts either kind.
        /// </summary>
        public bool TrackDeviceValues { get; private set; }

        /// <summary>
        /// Starts at 1 and is serialized with the cache. It is bumped by each new device, each
        /// detected change, each removal, each ApplyTags and each AddTag. It is returned with every
        /// tag API result, so a caller can compare two replies.
        /// </summary>
        public long ChangeCount { get; private set; }

        /// <summary>
        /// Bumped only when a device's location fields change or a device is removed; copied as is
        /// by UpdateDeviceInfos.
        /// </summary>
        public long LocationChangeCount { get; private set; }

        /// <summary>
        /// Stored in the file as true only by a shutdown save. LoadFromCache reads it from the
        /// loaded copy to decide on full trust.
        /// </summary>
        private bool CacheIsShutdown { get; set; }

        /// <summary>
        /// UTC time of the last save attempt, stored in the file so a later startup can measure how
        /// old the snapshot is.
        /// </summary>
        private DateTime CacheTimeStamp { get; set; }

        #endregion

        #region Constructor Methods

        /// <summary>
        /// A null tagPrefix turns off all tag support: the tag collections stay null and the tag
        /// methods check the prefix first. Tags need the full device map, so a non-null prefix with
        /// any ReadDevicesEnum other than PreRead throws ArgumentException. Tag-keyed collections
        /// compare keys ignoring case, so "Lights" and "lights" are one tag.
        /// </summary>
        public DeviceInfoCache(AlbeRixPluginBase plugin, string tagPrefix, ReadDevicesEnum preReadDevices = ReadDevicesEnum.PreRead, ReadControlsEnum preReadControls = ReadControlsEnum.OnDemmand, bool trackDeviceValues = true)
        {
            this.plugin = plugin;

            this.tagPrefix = tagPrefix;

            this.bUseLocation2 = false;
            this.bLocationFirst = false;
            this.cacheDirty = false;
            this.useDiskCache = true;
            this.LastDiskCacheWrite = DateTime.MinValue;
            this.duplicate = false;

            this.ChangeCount = 1;
            this.LocationChangeCount = 1;

            this.PreReadDevices = preReadDevices;
            this.PreReadControls = preReadControls;

            this.ReadDevicesStatus = ReadDevicesStatusEnum.None;

            this.TrackDeviceValues = trackDeviceValues;

            // Created before the prefix check, so the device map and the virtual set exist even
            // when tags are off.
            this.devicesInfos = new Dictionary<int, DeviceInfo>();
            this.virtualDevicesInfos = new HashSet<int>();
            if (tagPrefix == null)
                return;

            if (PreReadDevices != ReadDevicesEnum.PreRead)
                throw new ArgumentException("Tags functionality requires pre-reading devices");

            this.tagsToDevices = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            this.tagsToVirtualDevices = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            this.tagsToTriggers = new Dictionary<string, IList<KeyValuePair<string, CAPIControl>>>(StringComparer.OrdinalIgnoreCase);
            this.tagsToActions = new Dictionary<string, IList<KeyValuePair<string, CAPIControl>>>(StringComparer.OrdinalIgnoreCase);
            this.tagsToVsPairs = new Dictionary<string, IList<HomeSeerAPI.VSVGPairs.VSPair>>(StringComparer.OrdinalIgnoreCase);
            this.allTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.tagsWithControls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.devicesToAllTags = new Dictionary<int, ISet<string>>();
            this.devicesToRuleTags = new Dictionary<int, ISet<string>>();
            this.devicesToBothTags = new Dictionary<int, ISet<string>>();
            // A null value here means the Tags, TagsWithTriggerControls and TagsWithActionControls
            // properties rebuild their collection on the next read.
            this.allTagsCollection = null;
            this.tagsWithTriggerControlsCollection = null;
            this.tagsWithActionControlsCollection = null;
        }

        /// <summary>
        /// Builds a working copy that shares the plugin and the settings but never touches disk:
        /// useDiskCache is off and duplicate is set. UpdateDeviceInfos copies the device
        /// dictionary, so entries can be added or removed independently, while the DeviceInfo
        /// objects themselves are shared with the source.
        /// </summary>
        public DeviceInfoCache(DeviceInfoCache deviceInfoCache)
        {
            this.plugin = deviceInfoCache.plugin;
            this.tagPrefix = deviceInfoCache.tagPrefix;
            this.bUseLocation2 = deviceInfoCache.bUseLocation2;
            this.bLocationFirst = deviceInfoCache.bLocationFirst;
            this.location1Label = deviceInfoCache.location1Label;
            this.location2Label = deviceInfoCache.location2Label;
            this.cacheDirty = deviceInfoCache.cacheDirty;
            this.LastDiskCacheWrite = deviceInfoCache.LastDiskCacheWrite;

            this.useDiskCache = false;
            this.duplicate = true;

            this.PreReadDevices = deviceInfoCache.PreReadDevices;
            this.PreReadControls = deviceInfoCache.PreReadControls;

            this.ReadDevicesStatus = deviceInfoCache.ReadDevicesStatus;

            this.TrackDeviceValues = deviceInfoCache.TrackDeviceValues;

            // ChangeCount is still 0 at this point, so the Math.Max in UpdateDeviceInfos gives the
            // copy the source's count; a source at 42 gives a copy at 42.
            UpdateDeviceInfos(deviceInfoCache);

            this.virtualDevicesInfos = new HashSet<int>(deviceInfoCache.virtualDevicesInfos);
            if (tagPrefix == null)
                return;

            // The serialized tag maps go through Utilities.DeepClone. The rule-derived and control
            // maps below start empty and are filled only when ApplyTags runs on the copy.
            this.tagsToDevices = Utilities.DeepClone(deviceInfoCache.tagsToDevices);
            this.tagsToVirtualDevices = Utilities.DeepClone(deviceInfoCache.tagsToVirtualDevices);
            this.tagsToVsPairs = Utilities.DeepClone(deviceInfoCache.tagsToVsPairs);

            this.tagsToTriggers = new Dictionary<string, IList<KeyValuePair<string, CAPIControl>>>(StringComparer.OrdinalIgnoreCase);
            this.tagsToActions = new Dictionary<string, IList<KeyValuePair<string, CAPIControl>>>(StringComparer.OrdinalIgnoreCase);
            this.allTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.tagsWithControls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.devicesToAllTags = new Dictionary<int, ISet<string>>();
            this.devicesToRuleTags = new Dictionary<int, ISet<string>>();
            this.devicesToBothTags = new Dictionary<int, ISet<string>>();
            this.allTagsCollection = null;
            this.tagsWithTriggerControlsCollection = null;
            this.tagsWithActionControlsCollection = null;
        }

        /// <summary>
        /// Replaces the dictionary with a new one that holds the other cache's entries.
        /// LocationChangeCount is taken as is, while ChangeCount keeps the larger of the two.
        /// Example: this at 50 and the other at 45 gives 50, while this at 40 gives 45.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void UpdateDeviceInfos(DeviceInfoCache deviceInfoCache)
        {
            this.devicesInfos = new Dictionary<int, DeviceInfo>(deviceInfoCache.devicesInfos);
            // The count never goes back, so a copy that was edited keeps change counts it has not used.
            this.ChangeCount = Math.Max(this.ChangeCount, deviceInfoCache.ChangeCount);
            this.LocationChangeCount = deviceInfoCache.LocationChangeCount;
        }

        #endregion

        #region Api Methods

        /// <summary>
        /// Answers a peer's request, and the length of the reply shows how far the checks got. It
        /// holds 1 item when the API version differs, 2 when the serial id differs or the peer does
        /// not pre-read devices, and 4 when this cache is not ready or could not save. It holds 5,
        /// ending with the cache file path, when the peer may load the file. The peer's
        /// CloneDeviceInfoCache accepts only a 5-item reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<object> GetDeviceInfoCache(long requestedApiVersion, long requiredSerialVersionUID, ReadControlsEnum readControlsEnum, ReadDevicesEnum readDevicesEnum, bool trackDeviceValues)
        {
            List<object> dataList = new List<object>(4);
            dataList.Add(apiVersion);
            if (requestedApiVersion != apiVersion) // Future version, don't know what to expect
                return dataList;
            dataList.Add(serialVersionUID);
            if (requiredSerialVersionUID != serialVersionUID) // Incompatible version
                return dataList;
            if (readDevicesEnum != ReadDevicesEnum.PreRead) // Remote doesn't have same state as local
                return dataList;
            dataList.Add((int)ReadDevicesStatus);
            dataList.Add(this.TrackDeviceValues);
            // Ready means the devices are enumerated and the peer reads controls on demand, or the
            // controls are fully loaded. SaveToCache returns true without writing when nothing is
            // dirty, so the last saved file is the one offered.
            if ((ReadDevicesStatus == ReadDevicesStatusEnum.EnumerationComplete && readControlsEnum == ReadControlsEnum.OnDemmand) || ReadDevicesStatus == ReadDevicesStatusEnum.LoadingControlsComplete) // Requestor Can load devices
                if (this.SaveToCache())
                    dataList.Add(BuildCacheFileName(@"Data", DeviceInfoCache.CacheFileName, false));
            return dataList;
        }

        /// <summary>
        /// True only for instances made by the copy constructor.
        /// </summary>
        [NonSerialized]
        protected bool duplicate;

        /// <summary>
        /// Non-null between LockUpdates and ReleaseUpdates. While it is set, the public AddDevice,
        /// UpdateDevice and RemoveDevice record the request here and return without acting.
        /// </summary>
        [NonSerialized]
        private DeviceInfoCacheUpdates deviceChangeList = null;

        /// <summary>
        /// Three queues of deferred requests, one per kind of change. Being sets, they keep a
        /// repeated add or delete of the same ref only once.
        /// </summary>
        private class DeviceInfoCacheUpdates
        {
            internal ISet<int> DevicesAdded;
            internal ISet<int> DevicesDeleted;
            internal ISet<Tuple<int, HashSet<string>>> DevicesChanged;
            internal DeviceInfoCacheUpdates()
            {
                this.DevicesAdded = new HashSet<int>();
                this.DevicesDeleted = new HashSet<int>();
                this.DevicesChanged = new HashSet<Tuple<int, HashSet<string>>>();
            }
        }

        /// <summary>
        /// Locking does not nest: a second call before ReleaseUpdates throws
        /// InvalidOperationException.
        /// </summary>
        private void LockUpdates()
        {
            if (deviceChangeList != null)
                throw new InvalidOperationException("DeviceInfoCache already locked");
            deviceChangeList = new DeviceInfoCacheUpdates();
        }

        /// <summary>
        /// Replays the queued work in a fixed order: adds, then deletes, then changes. Each replay
        /// passes cacheIfLocked false, which bypasses the queue even though deviceChangeList is
        /// still set during the loops; the field is cleared only afterward. Does nothing when
        /// updates are not locked.
        /// </summary>
        private void ReleaseUpdates()
        {
            if (deviceChangeList != null)
            {
                foreach (int deviceRef in deviceChangeList.DevicesAdded)
                    AddDevice(deviceRef, false);
                foreach (int deviceRef in deviceChangeList.DevicesDeleted)
                    RemoveDevice(deviceRef, false);
                foreach (Tuple<int, HashSet<string>> tupleUpdate in deviceChangeList.DevicesChanged)
                    UpdateDevice(tupleUpdate.Item1, false, tupleUpdate.Item2);
                deviceChangeList = null;
            }
        }

        /// <summary>
        /// Clone another plugin's device information
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private Dictionary<int, DeviceInfo> CloneDeviceInfoCache(CancellationToken cancellationToken)
        {
            // Peers are asked only when this cache itself pre-reads devices, which matches the
            // condition GetDeviceInfoCache applies on the other side.
            if (PreReadDevices != ReadDevicesEnum.PreRead)
                return null;

            // Queues device events for as long as the peer search runs. The finally block replays
            // them whether a snapshot was found, none was found, or an exception escaped.
            LockUpdates();
            try
            {
                // Plugin list entries are split on ':' and only the part before it is used as the
                // name. The set ignores case, so names differing only in case are asked once.
                HashSet<string> pluginNames = new HashSet<string>(plugin.HsApplication.GetPluginsList(), StringComparer.OrdinalIgnoreCase);
                // apiVersion, serialVersionUID, PreReadControls, PreReadDevices, trackDeviceValues
                object[] request = new object[] { apiVersion, serialVersionUID, (int)PreReadControls, (int)PreReadDevices, TrackDeviceValues };
                // The request array above must keep the same order as the GetDeviceInfoCache
                // parameters that read it on the peer side.
                foreach (string pluginName in pluginNames)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    string[] parts = pluginName.Split(':');
                    if (parts[0].Equals(this.plugin.PluginName))
                        continue;
                    if (!parts[0].StartsWith("Rendaren ", StringComparison.InvariantCultureIgnoreCase) &&
                        !parts[0].StartsWith("Scenemaster", StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    // A failure or an unusable reply from one peer is swallowed and the next peer
                    // is tried. The first usable snapshot is returned, and cancellation ends the
                    // search with null.
                    try
                    {
                        object response = this.plugin.HsApplication.PluginFunction(parts[0], "", "GetDeviceInfoCache", request);
                        if (response == null)
                            continue;
                        Dictionary<int, DeviceInfo> devicesInfo = CloneDeviceInfoCache(response);
                        if (devicesInfo == null)
                            continue;
                        Utilities.WriteInfoLog(this.plugin, "Successfully transfered state from {0} to accelerate startup", parts[0]);
                        return devicesInfo;
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                ReleaseUpdates();
            }
            return null;
        }

        /// <summary>
        /// Checks a peer reply item by item: [0] is the API version, [1] the serial id, [3] the
        /// peer's value tracking and [4] the cache path. Item [2], the peer's status, is not
        /// checked here. A failed cast lands in the catch, which logs and returns null.
        /// </summary>
        private Dictionary<int, DeviceInfo> CloneDeviceInfoCache(object data)
        {
            try
            {
                List<object> dataList = data as List<object>;
                if (dataList == null || dataList.Count != 5)
                    return null;
                if ((long)dataList[0] != apiVersion)
                    return null;
                if ((long)dataList[1] != serialVersionUID)
                    return null;
                // Only a tracking cache is strict here: this true with the peer false rejects the
                // reply, while a cache that does not track accepts either.
                if (this.TrackDeviceValues && this.TrackDeviceValues != (bool)dataList[3])
                    return null;
                string deviceInfoCachePath = dataList[4] as string;
                if (deviceInfoCachePath == null)
                    return null;
                // The path must resolve inside the local Data directory and name the cache file; a
                // reply naming any other path is refused.
                if (!IsDeviceInfoCachePath(deviceInfoCachePath))
                    return null;
                if (!File.Exists(deviceInfoCachePath))
                    return null;
                // Loaded with no HomeSeer handle and without deleting the file on success. With
                // PreRead, this still compares the snapshot against HomeSeer's device count.
                DeviceInfoCache deviceInfoCache = DeserializeDeviceInfo(null, deviceInfoCachePath, false, false);
                if (deviceInfoCache == null)
                    return null;
                // The snapshot's DeviceInfo objects were built with the writer's prefix, so each
                // user note is processed again with this cache's prefix.
                if (!string.IsNullOrEmpty(this.tagPrefix))
                {
                    foreach (KeyValuePair<int, DeviceInfo> kvp in deviceInfoCache.devicesInfos)
                        kvp.Value.ProcessUserNote(this.plugin, this.tagPrefix);
                }

                return deviceInfoCache.devicesInfos;
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this.plugin, ex, "CloneDeviceInfoCache");
                return null;
            }
        }

        /// <summary>
        /// Resolves both paths against the current directory. The candidate must lie anywhere under
        /// Data and be named deviceinfo.cache, ignoring case; the trailing separator stops a
        /// sibling such as DataX from matching. Example: Data/Other/deviceinfo.cache passes, while
        /// ../Data2/deviceinfo.cache fails. Malformed paths throw inside GetFullPath, and that
        /// makes the method return false.
        /// </summary>
        private static bool IsDeviceInfoCachePath(string path)
        {
            try
            {
                string baseDirectory = Path.GetFullPath(@"Data").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(fullPath), CacheFileName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a two-item list: a new dictionary from prefixed tag to device set, and
        /// ChangeCount. The sets in it are the cache's own instances, not copies.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<object> GetTagsAndDevicesApi()
        {
            List<object> toReturn = new List<object>(2);

            Dictionary<string, ISet<int>> tagsToDevices = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ISet<int>> pair in this.tagsToDevices)
                tagsToDevices.Add(this.tagPrefix + pair.Key, pair.Value);
            toReturn.Add(tagsToDevices);
            toReturn.Add(this.ChangeCount);
            return toReturn;
        }

        /// <summary>
        /// Strips the prefix only when the tag is longer than the prefix and starts with it. With
        /// prefix '#', '#Lights' looks up 'Lights', while '#' alone and 'Lights' are looked up
        /// unchanged. Unknown tags give the shared empty set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<object> GetDevicesForTagApi(string tag)
        {
            List<object> toReturn = new List<object>(2);
            string tagWithoutPrefix = tag.Length > this.tagPrefix.Length && tag.StartsWith(this.tagPrefix, StringComparison.InvariantCulture) ? tag.Substring(this.tagPrefix.Length) : tag;
            toReturn.Add(GetDevicesForTag(tagWithoutPrefix));
            toReturn.Add(this.ChangeCount);
            return toReturn;
        }

        /// <summary>
        /// Returns prefixed copies of the device's tags, taken from the All index that ApplyTags
        /// builds, together with ChangeCount.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<object> GetTagsForDeviceApi(int deviceRef)
        {
            List<object> toReturn = new List<object>(2);

            ISet<string> tagsForDevice = GetDeviceTags(deviceRef, TagTypeEnum.All);
            ISet<string> toSend = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string tag in tagsForDevice)
                toSend.Add(this.tagPrefix + tag);
            toReturn.Add(toSend);
            toReturn.Add(this.ChangeCount);
            return toReturn;
        }

        #endregion

        #region Serialization Methods

        /// <summary>
        /// Write-only. Setting it true makes the next SaveToCache write even when no DeviceInfo
        /// reports a change.
        /// </summary>
        public bool IsDirty { set { this.cacheDirty = value; } }

        public bool EnableDiskCache
        {
            get { return this.useDiskCache; }
            set { this.useDiskCache = value; }
        }

        /// <summary>
        /// UTC time of the last successful write. SaveToCache compares it with its saveIfLonger
        /// argument.
        /// </summary>
        public DateTime LastDiskCacheWrite { get; private set; }

        /// <summary>
        /// bool.TryParse sets each flag to false when the INI value is missing or not a boolean.
        /// Full names are rebuilt only when either flag actually changed, because BuildFullName
        /// runs over every device. The location labels default to Location1 and Location2.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ReadSettings()
        {
            bool oldbUseLocation2 = this.bUseLocation2;
            bool oldbLocationFirst = this.bLocationFirst;
            bool.TryParse(this.plugin.HsApplication.GetINISetting("Settings", "bUseLocation2", "", ""), out this.bUseLocation2);
            bool.TryParse(this.plugin.HsApplication.GetINISetting("Settings", "bLocationFirst", "", ""), out this.bLocationFirst);
            if (oldbUseLocation2 != this.bUseLocation2 || oldbLocationFirst != this.bLocationFirst)
                this.UpdateDeviceFullNames();
            this.location1Label = this.plugin.HsApplication.GetINISetting("Settings", "gLocLabel", "Location1", "");
            this.location2Label = this.plugin.HsApplication.GetINISetting("Settings", "gLocLabel2", "Location2", "");
        }

        public string Location1Label { get { return this.location1Label; } }
        public string Location2Label { get { return this.location2Label; } }
        public bool UseLocation2 { get { return this.bUseLocation2; } }
        public bool UseLocationFirst { get { return this.bLocationFirst; } }

        /// <summary>
        /// An unthrottled save: TimeSpan.Zero skips the interval check.
        /// </summary>
        public bool SaveToCache(bool isShutdown = false)
        {
            return SaveToCache(TimeSpan.Zero, isShutdown);
        }

        /// <summary>
        /// Returns false when disk caching is off, the map is empty, the interval has not yet
        /// passed, or the write failed. It returns true without writing when neither the cache nor
        /// any device is dirty and this is not a shutdown save. Example: a saveIfLonger of 5
        /// minutes with the last write 2 minutes ago returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool SaveToCache(TimeSpan saveIfLonger, bool isShutdown = false)
        {
            if (!EnableDiskCache)
                return false;
            // Takes the same dictionary lock that Devices, GetDeviceInfo and RemoveDevice take.
            lock (devicesInfos)
            {
                if (devicesInfos.Count < 1)
                    return false;
            }
            if (saveIfLonger.TotalMilliseconds > 0)
            {
                if ((DateTime.UtcNow - LastDiskCacheWrite).TotalMilliseconds < saveIfLonger.TotalMilliseconds)
                    return false;
            }
            // The per-device dirty flags are read and cleared in one pass. If the write then
            // fails, setting cacheDirty below keeps the pending state for the next attempt.
            bool realDirty = false;
            lock (devicesInfos)
            {
                foreach (DeviceInfo deviceInfo in devicesInfos.Values)
                {
                    realDirty |= deviceInfo.IsDirty;
                    deviceInfo.IsDirty = false;
                }
            }
            // A shutdown save always writes, so the file records CacheIsShutdown and a fresh
            // timestamp.
            if (!isShutdown && !cacheDirty && !realDirty)
                return true;

            // Set before serializing because both properties are written into the file.
            this.CacheIsShutdown = isShutdown;
            this.CacheTimeStamp = DateTime.UtcNow;
            bool saved = SerializeDeviceInfo(BuildCacheFileName(@"Data", CacheFileName, true));
            if (saved)
            {
                LastDiskCacheWrite = DateTime.UtcNow;
                cacheDirty = false;
            }
            else
                cacheDirty = true;
            return saved;
        }

        /// <summary>
        /// Makes up to three attempts, pausing one second after each failure. An access-denied
        /// error stops at once, and only the final failure is logged. FileMode.Create truncates any
        /// existing file, and FileShare.None keeps other readers out while it is written.
        /// </summary>
        private bool SerializeDeviceInfo(string cacheFileName)
        {
            int retries = 3;
            for (int retry = 1; retry <= retries; retry++)
            {
                try
                {
                    using (Stream stream = new FileStream(cacheFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Compress, false))
                    {
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        // Serializes this whole object graph, so every object reachable through
                        // serialized fields, including each DeviceInfo, must be serializable.
                        binaryFormatter.Serialize(zipStream, this);
                    }
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (retry == retries)
                    {
                        Console.WriteLine("Exception saving cache: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                        Utilities.WriteExceptionLog(this.plugin, ex, "Exception saving cache");
                    }
                }
                System.Threading.Thread.Sleep(1000);
            }
            return false;
        }

        /// <summary>
        /// Returns Unknown when caching is off or nothing could be loaded. It returns FullTrust for
        /// a startup load of a shutdown snapshot under 15 minutes old, and otherwise PartialTrust
        /// or Untrusted according to allowPartialTrust. An Untrusted result leaves this instance
        /// unchanged; any other result adopts the loaded fields, including the tag maps.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public CacheStateEnum LoadFromCache(HomeSeerAPI.IHSApplication HS, bool isStartup, bool allowPartialTrust)
        {
            if (!EnableDiskCache)
                return CacheStateEnum.Unknown;
            DeviceInfoCache deviceInfoCache = DeserializeDeviceInfo(HS, BuildCacheFileName(@"Data", CacheFileName, false), true, false);
            if (deviceInfoCache == null)
                return CacheStateEnum.Unknown;
            CacheStateEnum cacheState = allowPartialTrust ? CacheStateEnum.PartialTrust : CacheStateEnum.Untrusted;
            if (isStartup && deviceInfoCache.CacheIsShutdown)
            {
                if ((DateTime.UtcNow - deviceInfoCache.CacheTimeStamp).TotalMinutes < CacheFullTrustAfterShutdownMinutes)
                    cacheState = CacheStateEnum.FullTrust;
            }
            if (cacheState != CacheStateEnum.Untrusted)
                AdoptFields(deviceInfoCache, true);
            return cacheState;
        }

        /// <summary>
        /// Returns null for a missing file or directory, a serial id mismatch or any error. A
        /// SerializationException, including the device-count mismatch thrown below, marks the file
        /// for deletion in finally, so the same file is not loaded again.
        /// </summary>
        private DeviceInfoCache DeserializeDeviceInfo(HomeSeerAPI.IHSApplication HS, string cacheFileNamme, bool adoptPluginSpecificFields, bool deleteAfterLoad)
        {
            try
            {
                if (!File.Exists(cacheFileNamme))
                    return null;
                DeviceInfoCache deviceInfoCache = null;
                using (Stream stream = new FileStream(cacheFileNamme, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Decompress, false))
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    deviceInfoCache = (DeviceInfoCache)binaryFormatter.Deserialize(zipStream);
                }
                // Compares against this instance's id; the loaded object carries the id that was
                // written with it.
                if (deviceInfoCache == null || deviceInfoCache.serialVersionUID != serialVersionUID)
                    return null;
                switch (this.PreReadDevices)
                {
                    // With PreRead, the snapshot must hold exactly as many devices as HomeSeer,
                    // and HomeSeer must have no device at the snapshot's highest ref plus one. For
                    // example, a snapshot of 120 devices up to ref 300 fails if HomeSeer reports
                    // 121 devices or has a device 301.
                    case ReadDevicesEnum.PreRead:   // didn't need full package but did absolutely need devices
                        if (deviceInfoCache.devicesInfos.Count != this.plugin.HsApplication.DeviceCount || this.plugin.HsApplication.GetDeviceByRef(deviceInfoCache.HighestDeviceRef + 1) != null)
                            throw new SerializationException("HomeSeer device count mismatch"); // Cached devices don't match HomeSeer's devices
                        break;
                    // With on-demand reading, entries HomeSeer no longer has are dropped, and the
                    // remaining devices get their full names rebuilt with this instance's location
                    // settings. This step is skipped when HS is null.
                    case ReadDevicesEnum.OnDemmand:
                        if (HS != null)
                        {
                            List<int> toRemove = new List<int>();
                            foreach (DeviceInfo deviceInfo in deviceInfoCache.Devices)
                            {
                                if (!HS.DeviceExistsRef(deviceInfo.ReferenceId))
                                {
                                    toRemove.Add(deviceInfo.ReferenceId);
                                }
                                else
                                    deviceInfo.BuildFullName(this, this.bUseLocation2, this.bLocationFirst);
                            }
                            foreach (int deviceRef in toRemove)
                                deviceInfoCache.RemoveDevice(deviceRef);
                        }
                        break;
                }
                return deviceInfoCache;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (SerializationException) { deleteAfterLoad = true; }
            catch (Exception e) { Utilities.WriteExceptionLog(this.plugin, e, "Exception loading cache"); }
            finally
            {
                if (deleteAfterLoad)
                    try { File.Delete(cacheFileNamme); } catch (IOException) { }
            }
            return null;
        }

        /// <summary>
        /// Takes the other cache's collections by reference rather than copying them. With
        /// adoptPluginSpecificFields, the virtual and tag maps come along too, and CacheIsShutdown
        /// is reset so the adopted state no longer counts as a shutdown snapshot. Names are then
        /// rebuilt with the current location settings and the dirty flag is cleared. The
        /// rule-derived indexes are not serialized, so ApplyTags is needed to fill them.
        /// </summary>
        private void AdoptFields(DeviceInfoCache otherDeviceInfoCache, bool adoptPluginSpecificFields)
        {
            this.devicesInfos = otherDeviceInfoCache.devicesInfos;

            if (adoptPluginSpecificFields)
            {
                this.virtualDevicesInfos = otherDeviceInfoCache.virtualDevicesInfos;
                this.tagsToDevices = otherDeviceInfoCache.tagsToDevices;
                this.tagsToVirtualDevices = otherDeviceInfoCache.tagsToVirtualDevices;
                this.CacheIsShutdown = false;
                this.CacheTimeStamp = otherDeviceInfoCache.CacheTimeStamp;

                this.UpdateDeviceFullNames();
                this.cacheDirty = false;
            }
        }

        /// <summary>
        /// Builds SubPath, then the plugin's Name with spaces removed, then FinalPath and FileName.
        /// For a plugin named 'My Plugin', the arguments Data, Logs and x.txt give
        /// Data/MyPlugin/Logs/x.txt. With createPath, the directory is created and any creation
        /// error is ignored, so a failure shows up only when the file is opened.
        /// </summary>
        public string BuildCacheFileName(string SubPath, string FinalPath, string FileName, bool createPath)
        {
            string directory = Path.Combine(SubPath, this.plugin.Name.Replace(" ", ""), FinalPath);
            if (createPath)
            {
                try { Directory.CreateDirectory(directory); }
                catch (PathTooLongException) { }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
            }
            directory = Path.Combine(directory, FileName);
            return directory;
        }

        /// <summary>
        /// Same as the four-argument form without the extra folder. The cache file lands in Data,
        /// in the folder named after the plugin with spaces removed.
        /// </summary>
        public string BuildCacheFileName(string SubPath, string FileName, bool createPath)
        {
            string directory = Path.Combine(SubPath, this.plugin.Name.Replace(" ", ""));
            if (createPath)
            {
                try { Directory.CreateDirectory(directory); }
                catch (PathTooLongException) { }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
            }
            directory = Path.Combine(directory, FileName);
            return directory;
        }

        #endregion

        #region Device Control Methods

        /// <summary>
        /// Largest key in the map, or 0 when the map is empty. DeserializeDeviceInfo reads it on a
        /// loaded copy to check that HomeSeer has no device beyond it.
        /// </summary>
        private int HighestDeviceRef
        {
            get
            {
                int highest = 0;
                foreach (int deviceRef in this.devicesInfos.Keys)
                {
                    if (deviceRef > highest)
                        highest = deviceRef;
                }
                return highest;
            }
        }

        /// <summary>
        /// Fills the map in one of three ways: from a peer snapshot, by walking HomeSeer's device
        /// enumerator, or not at all for on-demand reading. The first two build into temporary
        /// collections and swap them in under the instance lock, so readers see either the old map
        /// or the complete new one. Cancellation returns early without swapping. The status moves
        /// from EnumeratingDevices to EnumerationComplete and, once controls are ready, to
        /// LoadingControlsComplete.
        /// </summary>
        internal void ReadDevices(CancellationToken cancellationToken, InitializeationStatusDelegate statusDelegate, ReadDevicesEnum preReadDevicesOverride, clsDeviceEnumeration deviceEnumerator = null)
        {
            Dictionary<int, DeviceInfo> tempDevicesInfos = new Dictionary<int, DeviceInfo>();
            HashSet<int> tempVirtualDevicesInfos = new HashSet<int>();
            // Stays null when tags are off; ProcessDeviceInfo touches it only when a prefix is
            // set.
            Dictionary<string, ISet<int>> tempTagsToVirtualDevices = tagPrefix == null ? null : new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            int deviceCount = 0;
            this.ReadDevicesStatus = ReadDevicesStatusEnum.EnumeratingDevices;
            statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, 0, null);
            bool readControlsAsPartOfReadDevices = false;
            bool saveToCacheAfterReadingDevices = true;
            // Only a pre-read asks peers for a snapshot.
            Dictionary<int, DeviceInfo> cachedDevices = preReadDevicesOverride == ReadDevicesEnum.PreRead ? this.CloneDeviceInfoCache(cancellationToken) : null;
            if (cachedDevices != null)
            {
                foreach (DeviceInfo deviceInfo in cachedDevices.Values)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    deviceCount++;
                    this.ProcessDeviceInfo(deviceInfo, tempDevicesInfos, tempVirtualDevicesInfos, tempTagsToVirtualDevices);
                    statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, deviceInfo.ReferenceId, deviceInfo.DecoratedFullNameAndType);
                }
                // A peer snapshot counts as already holding controls, so the lazy pass is skipped
                // and LoadingControlsComplete is reported directly.
                readControlsAsPartOfReadDevices = true;
            }
            else if (preReadDevicesOverride == ReadDevicesEnum.PreRead)
            {
                try
                {
                    // A supplied enumerator is used as is. Otherwise up to 11 attempts fetch one,
                    // sleeping 1, 2 and then 3 seconds between failures, and the eleventh failure
                    // is rethrown to the outer catch.
                    clsDeviceEnumeration dvEnum = deviceEnumerator;
                    int attempts = 0;
                    while (dvEnum == null)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        attempts++;
                        try
                        {
                            dvEnum = (clsDeviceEnumeration)plugin.HsApplication.GetDeviceEnumerator();
                            break;
                        }
                        catch (Exception)
                        {
                            if (attempts > 10)
                                throw;
                            System.Threading.Thread.Sleep(Math.Min(3, attempts) * 1000);
                        }
                    }
                    if (dvEnum == null)
                        throw new Exception(plugin.InstanceFriendlyName() + " failed to get a device enumerator from HomeSeer.");
                    do
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        DeviceClass dv = dvEnum.GetNext();
                        if (dv != null)
                        {
                            DeviceInfo deviceInfo = this.AddDevice(this.plugin.HsApplication, dv, tempDevicesInfos, tempVirtualDevicesInfos, tempTagsToVirtualDevices);
                            deviceCount++;
                            statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, deviceInfo.ReferenceId, deviceInfo.DecoratedFullNameAndType);
                        }
                    } while (!dvEnum.Finished);
                }
                catch (Exception exception)
                {
                    // Enumeration errors are logged and end the read, leaving the old map in place
                    // and the status at EnumeratingDevices.
                    Utilities.WriteExceptionLog(this.plugin, exception, "Exception in Find_Create_Devices/Enumerator");
                    return;
                }
            }
            else if (preReadDevicesOverride == ReadDevicesEnum.OnDemmand)
            {
                // On-demand mode neither fills nor saves the map; devices enter it later through
                // AddDevice or GetOrAddDevice.
                saveToCacheAfterReadingDevices = false;
            }
            else
            {
                throw new InvalidOperationException("Not a valid read device state");
            }

            if (cancellationToken.IsCancellationRequested)
                return;

            if (preReadDevicesOverride != ReadDevicesEnum.OnDemmand)
            {
                // lock(this) uses the same monitor as the Synchronized methods, so the three
                // fields are replaced and the names rebuilt without any of those methods running
                // in between.
                lock (this)
                {
                    this.devicesInfos = tempDevicesInfos;
                    this.virtualDevicesInfos = tempVirtualDevicesInfos;
                    this.tagsToVirtualDevices = tempTagsToVirtualDevices;
                    this.UpdateDeviceFullNames();
                }
            }

            this.ReadDevicesStatus = ReadDevicesStatusEnum.EnumerationComplete;
            statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, 0, null);
            // Saves once after enumeration. When controls are read lazily, the work item below
            // saves again after it has read them.
            if (saveToCacheAfterReadingDevices)
                this.SaveToCache();
            if (!readControlsAsPartOfReadDevices && this.PreReadControls == ReadControlsEnum.LazyRead)
            {
                // Runs on a thread-pool item that walks a snapshot of Devices and reads each
                // device's controls, pausing 20 ms between devices. On cancellation it stops early
                // and never reaches LoadingControlsComplete.
                ThreadPool.QueueUserWorkItem(delegate (object o)
                {
                    this.ReadDevicesStatus = ReadDevicesStatusEnum.LoadingControls;
                    foreach (DeviceInfo deviceInfo in this.Devices)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        deviceInfo.ReadControls(this.plugin.HsApplication, this.PreReadControls, TimeSpan.MinValue);
                        statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, deviceInfo.ReferenceId, deviceInfo.FullName);
                        System.Threading.Thread.Sleep(20);
                    }

                    this.ReadDevicesStatus = ReadDevicesStatusEnum.LoadingControlsComplete;
                    statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, 0, null);
                    if (saveToCacheAfterReadingDevices)
                        this.SaveToCache();
                });
            }
            else if (readControlsAsPartOfReadDevices || this.PreReadControls == ReadControlsEnum.PreRead)
            {
                this.ReadDevicesStatus = ReadDevicesStatusEnum.LoadingControlsComplete;
                statusDelegate?.Invoke(this.ReadDevicesStatus, deviceCount, 0, null);
            }
        }

        /// <summary>
        /// Rebuilds every tag index from scratch, first from each device's note tags and then from
        /// the rules. It returns the tags whose device set differs from before, including tags that
        /// appeared or disappeared. Editor mode rebuilds only the tag-to-device maps; otherwise the
        /// trigger, action and status-pair lists are rebuilt too and the cache is marked dirty.
        /// When tags are off, it returns the shared empty set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ISet<string> ApplyTags(TagRules rules, bool editorMode, bool verbose)
        {
            if (tagPrefix == null)
                return EMPTY_SET_STRING;

            // A shallow copy of the old map. The old sets stay intact because Clear below drops
            // them, and AddTagToDeviceMappings creates new sets instead of reusing them.
            Dictionary<string, ISet<int>> oldTagsToDevices = new Dictionary<string, ISet<int>>(this.tagsToDevices);

            allTags.Clear();
            devicesToAllTags.Clear();
            devicesToRuleTags.Clear();
            devicesToBothTags.Clear();
            tagsToTriggers.Clear();
            tagsToActions.Clear();
            tagsToDevices.Clear();
            allTagsCollection = null;
            tagsWithTriggerControlsCollection = null;
            tagsWithActionControlsCollection = null;
            // Match receives this cache, so its result can depend on tags assigned earlier. Passes
            // therefore repeat while the total number of tag-device pairs differs from the
            // previous pass. Example: the first check compares 0 with Int32.MinValue and runs a
            // pass; if that pass gives 7 pairs the loop runs again, and if the next pass still
            // gives 7 it stops.
            int count = Int32.MinValue;
            while (HasCountOfDevicesToTagsChanged(ref count))
            {
                lock (devicesInfos)
                {
                    foreach (KeyValuePair<int, DeviceInfo> pair in devicesInfos)
                    {
                        int deviceRef = pair.Key;
                        DeviceInfo deviceInfo = pair.Value;
                        if (deviceInfo.Tags != null)
                        {
                            foreach (string tag in deviceInfo.Tags)
                            {
                                if (AddTagToDeviceMappings(tag, deviceRef))
                                    if (verbose)
                                        Console.WriteLine("Found memo tagged device {0}:{1} tag {2}", deviceRef, deviceInfo, tagPrefix + tag);
                            }
                        }
                        if (rules != null)
                        {
                            // Each tag maps to a list of alternatives, and each alternative is a
                            // list of conditions that must all hold.
                            foreach (KeyValuePair<string, IList<IList<TagRule>>> tagPair in rules.AllRules)
                            {
                                if (!string.IsNullOrWhiteSpace(tagPair.Key))
                                {
                                    allTags.Add(tagPair.Key);
                                    if (tagPair.Value != null)
                                    {
                                        foreach (IList<TagRule> orRule in tagPair.Value)
                                        {
                                            // Invalid conditions are counted and ignored. The tag
                                            // applies when at least one valid condition exists and
                                            // all valid conditions matched. Example: three
                                            // conditions, one invalid and two matching, give
                                            // matches 2, which equals 3 minus 1, so the tag
                                            // applies; with all three invalid, matches is 0 and it
                                            // does not.
                                            int matches = 0;
                                            int nulls = 0;
                                            foreach (TagRule rule in orRule)
                                            {
                                                if (!rule.IsValid)
                                                {
                                                    nulls++;
                                                    continue;
                                                }
                                                if (!deviceInfo.Match(rule, this))
                                                    break;
                                                matches++;
                                            }
                                            if (matches > 0 && matches == orRule.Count - nulls)
                                            {
                                                // Exclusion applies only to rule tags, not to note
                                                // tags. Every alternative for the same tag meets
                                                // this same check, so an excluded device never
                                                // receives that tag from rules.
                                                if (deviceInfo.ExcludedTags != null && deviceInfo.ExcludedTags.Contains(tagPair.Key))
                                                {
                                                    if (verbose)
                                                        Console.WriteLine("Found rule excluded device {0}:{1} tag {2}", deviceRef, deviceInfo, tagPrefix + tagPair.Key);
                                                    continue;
                                                }
                                                if (AddTagToDeviceMappings(tagPair.Key, deviceRef))
                                                    if (verbose)
                                                        Console.WriteLine("Found rule tagged device {0}:{1} tag {2}", deviceRef, deviceInfo, tagPrefix + tagPair.Key);
                                                // devicesToRuleTags records only rule-derived tags,
                                                // apart from the combined devicesToAllTags.
                                                ISet<string> set = null;
                                                if (!this.devicesToRuleTags.TryGetValue(deviceRef, out set) || set == null)
                                                {
                                                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                                    this.devicesToRuleTags.Add(deviceRef, set);
                                                }
                                                set.Add(tagPair.Key);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Collects tags that are new, tags that are gone, and tags whose device set differs.
            HashSet<string> removed = new HashSet<string>();
            removed.UnionWith(tagsToDevices.Keys.Except(oldTagsToDevices.Keys));
            removed.UnionWith(oldTagsToDevices.Keys.Except(tagsToDevices.Keys));
            foreach (string key in oldTagsToDevices.Keys.Intersect(tagsToDevices.Keys))
                if (!oldTagsToDevices[key].SetEquals(tagsToDevices[key]))
                    removed.Add(key);

            if (!editorMode)
            {
                // BuildControlsForTag and BuildPairsForTag add each device they read to this set.
                // Afterwards, those devices have their controls fetched through GetControls when
                // HomeSeer is available, or cleared otherwise.
                ISet<int> deviceRefsNeedingControls = new HashSet<int>();
                foreach (string tag in allTags)
                {
                    this.tagsToTriggers[tag] = BuildControlsForTag(tag, true, ref deviceRefsNeedingControls);
                    this.tagsToActions[tag] = BuildControlsForTag(tag, false, ref deviceRefsNeedingControls);
                    this.tagsToVsPairs[tag] = BuildPairsForTag(tag, ref deviceRefsNeedingControls);
                }
                foreach (DeviceInfo deviceInfo in this.Devices)
                {
                    if (deviceRefsNeedingControls.Contains(deviceInfo.ReferenceId))
                    {
                        if (plugin.HsApplication != null)
                            deviceInfo.GetControls(plugin.HsApplication, TimeSpan.FromMinutes(15));
                        else
                            deviceInfo.ClearControls();
                    }
                }
                this.cacheDirty = true;
            }

            // Only with prefix '#', each tag's device set is also stored as a HomeSeer variable;
            // the tag Lights becomes ##Lights_Devices. A failure for one tag is logged and the
            // remaining tags continue.
            if (tagPrefix == "#")
            {
                // Store tagsToDevices as Variables
                foreach (KeyValuePair<string, ISet<int>> pair in this.tagsToDevices)
                {
                    // deviceRef tags variable
                    if (pair.Value != null)
                    {
                        string varName = string.Format("##{0}_Devices", pair.Key);
                        try
                        {
                            plugin.HsApplication.CreateVar(varName);
                            plugin.HsApplication.SaveVar(varName, pair.Value);
                        }
                        catch (Exception exception)
                        {
                            Utilities.WriteExceptionLog(this.plugin, exception, "ApplyTags:CreateVar{0}", pair.Key);
                        }
                    }
                }
            }

            this.ChangeCount++;
            return removed;
        }

        /// <summary>
        /// For each virtual device mapped to a requested tag, or to any tag when tagsToUpdate is
        /// null, clears its value-status pairs in HomeSeer and adds the pairs collected for that
        /// tag. Without pairs from ApplyTags, a tag's devices are only cleared. Devices are saved
        /// only if at least one of them received pairs.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ApplyControlsToVirtualDevices(ISet<string> tagsToUpdate = null)
        {
            if (tagsToVirtualDevices == null)
                return;
            bool aDeviceGotUpdated = false;
            foreach (KeyValuePair<string, ISet<int>> pair in tagsToVirtualDevices)
            {
                if (tagsToUpdate == null || tagsToUpdate.Contains(pair.Key))
                {
                    IList<VSPair> vsPairs;
                    tagsToVsPairs.TryGetValue(pair.Key, out vsPairs);

                    foreach (int deviceRef in pair.Value)
                    {
                        this.plugin.HsApplication.DeviceVSP_ClearAll(deviceRef, true);
                        if (vsPairs != null)
                        {
                            ISet<double> added = new HashSet<double>();
                            // Add single value ranges first (colliding single value range don't display and the GetStatusStrings don't include them)
                            for (int pass = 0; pass < 2; pass++)
                            {
                                // Pass 0 adds single-value pairs and pass 1 adds range pairs; any
                                // pair whose Value was already added is skipped.
                                bool singleValueRange = pass == 0;

                                foreach (VSPair statusPair in vsPairs)
                                {
                                    // Each pair's render location is set to row 0, column 0 before
                                    // adding; these are the pair objects stored in tagsToVsPairs.
                                    statusPair.Render_Location.Row = 0;
                                    statusPair.Render_Location.Column = 0;
                                    if (singleValueRange && Math.Abs(statusPair.RangeStart - statusPair.RangeEnd) > double.Epsilon)
                                        continue;
                                    if (!singleValueRange && Math.Abs(statusPair.RangeStart - statusPair.RangeEnd) < double.Epsilon)
                                        continue;
                                    if (added.Contains(statusPair.Value)) // Colliding single value range might make it through in the future
                                        continue;
                                    if (plugin.HsApplication.DeviceVSP_AddPair(deviceRef, statusPair))
                                        added.Add(statusPair.Value);
                                    else
                                        Console.WriteLine("AddPair failed");
                                }
                            }
                            aDeviceGotUpdated = true;
                        }
                    }
                }
            }

            if (aDeviceGotUpdated)
                plugin.HsApplication.SaveEventsDevices();
        }

        /// <summary>
        /// Sums the tag counts across devicesToAllTags, compares the sum with the count from the
        /// previous call, stores the new sum and reports whether the two differed.
        /// </summary>
        private bool HasCountOfDevicesToTagsChanged(ref int count)
        {
            int tagCount = 0;
            foreach (KeyValuePair<int, ISet<string>> pair in devicesToAllTags)
                tagCount += pair.Value.Count;
            bool changed = tagCount != count;
            count = tagCount;
            return changed;
        }

        /// <summary>
        /// Adds the tag to allTags, tagsToDevices and devicesToAllTags, creating any missing set.
        /// It returns true if any of the three gained an entry, so a repeat call for the same pair
        /// returns false.
        /// </summary>
        private bool AddTagToDeviceMappings(string tag, int deviceReference)
        {
            bool changed = allTags.Add(tag);
            ISet<int> set = null;
            if (!tagsToDevices.TryGetValue(tag, out set) || set == null)
            {
                set = new HashSet<int>();
                tagsToDevices.Add(tag, set);
            }
            if (set.Add(deviceReference))
                changed = true;
            ISet<string> deviceTags = null;
            if (!devicesToAllTags.TryGetValue(deviceReference, out deviceTags) || deviceTags == null)
            {
                deviceTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                devicesToAllTags.Add(deviceReference, deviceTags);
            }
            if (deviceTags.Add(tag))
                changed = true;
            return changed;
        }

        #endregion

        #region Device Lookup Methods

        /// <summary>
        /// Get a read-only list of all devices
        /// </summary>
        public IList<DeviceInfo> Devices
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Copies the values under the dictionary lock and returns a new list each time, so
                // callers can iterate while the map changes; the DeviceInfo objects are still
                // shared.
                lock (devicesInfos)
                {
                    return new List<DeviceInfo>(devicesInfos.Values);
                }
            }
        }

        public string TagPrefix { get { return tagPrefix; } }

        public NameValueCollection Tags
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Built once and cached until ApplyTags clears it. The tags are sorted, and each
                // is keyed by its prefixed form with the bare tag as the value, e.g. '#Lights' to
                // 'Lights'.
                if (allTagsCollection == null)
                {
                    NameValueCollection nvc = new NameValueCollection();
                    List<string> tags = new List<string>(this.allTags);
                    tags.Sort();
                    foreach (string tag in tags)
                        nvc.Set(this.tagPrefix + tag, tag);
                    lock(this)
                        allTagsCollection = nvc;
                }
                return allTagsCollection;
            }
        }

        public NameValueCollection TagsWithTriggerControls
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Lists only tags with at least one trigger control in tagsToTriggers, which stays
                // empty until ApplyTags runs outside editor mode.
                if (tagsWithTriggerControlsCollection == null)
                {
                    NameValueCollection nvc = new NameValueCollection();
                    List<string> tagsWithControls = new List<string>(this.allTags);
                    tagsWithControls.Sort();
                    foreach (string key in tagsWithControls)
                    {
                        if (this.GetControlsForTag(key, true).Count > 0)
                            nvc.Set(this.tagPrefix + key, key);
                    }
                    lock (this)
                        tagsWithTriggerControlsCollection = nvc;
                }
                return tagsWithTriggerControlsCollection;
            }
        }

        public NameValueCollection TagsWithActionControls
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Same as TagsWithTriggerControls but reads tagsToActions, which is built from all
                // of the controls.
                if (tagsWithActionControlsCollection == null)
                {
                    NameValueCollection nvc = new NameValueCollection();
                    List<string> tagsWithControls = new List<string>(this.allTags);
                    tagsWithControls.Sort();
                    foreach (string key in tagsWithControls)
                    {
                        if (this.GetControlsForTag(key, false).Count > 0)
                            nvc.Set(this.tagPrefix + key, key);
                    }
                    lock (this)
                        tagsWithActionControlsCollection = nvc;
                }
                return tagsWithActionControlsCollection;
            }
        }

        /// <summary>
        /// Adds a new tag to this device info cache
        /// </summary>
        /// <param name="tag">String to add as a tag.  The cache might not recognize it as one until a device actually shows up with wit this tag</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AddTag(string tag)
        {
            // ChangeCount rises even when the tag was already known; the returned value tells
            // whether it was new.
            ChangeCount++;
            return this.allTags.Add(tag);
        }

        /// <summary>
        /// Returns null for a ref that is not in the map.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeviceInfo GetDeviceInfo(int deviceRef)
        {
            DeviceInfo di = null;
            lock (devicesInfos)
            {
                devicesInfos.TryGetValue(deviceRef, out di);
            }
            return di;
        }

        /// <summary>
        /// Follows each child's first associated device until it reaches a non-child or a device
        /// with no associations. A ref missing from the map ends the walk with null.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeviceInfo GetParentDeviceInfo(int deviceRef)
        {
            DeviceInfo di = GetDeviceInfo(deviceRef);
            while (di != null && di.Relationship == HomeSeerAPI.Enums.eRelationship.Child && di.AssociatedDevices.Length > 0)
            {
                deviceRef = di.AssociatedDevices[0];
                di = GetDeviceInfo(deviceRef);
            }
            return di;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsVirtualDevice(int deviceRef)
        {
            return virtualDevicesInfos.Contains(deviceRef);
        }

        /// <summary>
        /// All and Rule read the indexes built by ApplyTags, and Device returns the tags held by
        /// the device's DeviceInfo. Both is the intersection of Device and Rule; it is computed on
        /// first request and kept in devicesToBothTags until ApplyTags clears it. A missing entry
        /// gives the shared empty set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ISet<string> GetDeviceTags(int deviceRef, TagTypeEnum tagType)
        {
            ISet<string> tags = null;
            switch (tagType)
            {
                case TagTypeEnum.All:
                    if (this.devicesToAllTags.TryGetValue(deviceRef, out tags))
                        return tags;
                    break;
                case TagTypeEnum.Rule:
                    if (this.devicesToRuleTags.TryGetValue(deviceRef, out tags))
                        return tags;
                    break;
                case TagTypeEnum.Device:
                    DeviceInfo deviceInfo = GetDeviceInfo(deviceRef);
                    if (deviceInfo != null)
                        return deviceInfo.Tags;
                    break;
                case TagTypeEnum.Both:
                    if (this.devicesToBothTags.TryGetValue(deviceRef, out tags))
                        return tags;
                    ISet<string> memoTags = GetDeviceTags(deviceRef, TagTypeEnum.Device);
                    ISet<string> ruleTags = GetDeviceTags(deviceRef, TagTypeEnum.Rule);
                    ISet<string> bothTags = new HashSet<string>(memoTags);
                    bothTags.IntersectWith(ruleTags);
                    this.devicesToBothTags.Add(deviceRef, bothTags);
                    return bothTags;
            }
            return EMPTY_SET_STRING;

        }

        private ISet<string> BuildDevicesToBothTags(int deviceRef)
        {
            ISet<string> memoTags = GetDeviceTags(deviceRef, TagTypeEnum.Device);
            ISet<string> ruleTags = GetDeviceTags(deviceRef, TagTypeEnum.Rule);
            ISet<string> bothTags = new HashSet<string>(memoTags);
            bothTags.IntersectWith(ruleTags);
            return bothTags;
        }

        /// <summary>
        /// Returns the live set from tagsToDevices, looked up ignoring case, or the shared empty
        /// set for a null tag, a missing map or an unknown tag.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ISet<int> GetDevicesForTag(string tag)
        {
            ISet<int> set;
            if (tag != null && tagsToDevices != null && tagsToDevices.TryGetValue(tag, out set))
                return set;
            return EMPTY_SET_INT;
        }

        /// <summary>
        /// Requires tagsToVirtualDevices to exist, which holds only when a tag prefix is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ISet<int> GetVirtualDevicesForTag(string tag)
        {
            ISet<int> set;
            if (tag != null && tagsToVirtualDevices.TryGetValue(tag, out set))
                return set;
            return EMPTY_SET_INT;
        }

        public Dictionary<string, ISet<int>> TagsToVirtualDevices { get { return tagsToVirtualDevices; } }

        /// <summary>
        /// Enabling stores a set that holds only -1, so the tag counts as having a virtual device.
        /// Disabling stores an empty set instead of removing the key. Both return early when the
        /// tag is already in the requested state.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetVirtualDeviceEnabledForTag(string tag, bool enabled)
        {
            if (enabled)
            {
                if (GetVirtualDevicesForTag(tag).Count > 0)
                    return;
                tagsToVirtualDevices[tag] = new HashSet<int>() { -1 };
            }
            else
            {
                if (GetVirtualDevicesForTag(tag).Count == 0)
                    return;
                tagsToVirtualDevices[tag] = new HashSet<int>();
            }
        }

        /// <summary>
        /// Add devices
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns>DeviceInfo or null if not found</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeviceInfo AddDevice(int deviceId)
        {
            return AddDevice(deviceId, true);
        }

        /// <summary>
        /// TimeSpan.MaxValue means the cache is never saved after adding.
        /// </summary>
        public DeviceInfo GetOrAddDevice(int deviceId)
        {
            return GetOrAddDevice(deviceId, TimeSpan.MaxValue);
        }

        /// <summary>
        /// If device exists, returns it, if not, adds it
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeviceInfo GetOrAddDevice(int deviceId, TimeSpan saveTimeSpan)
        {
            // Refs below 1 are rejected. A new device is added directly even while updates are
            // locked, and with a finite saveTimeSpan the cache is saved only if that long has
            // passed since the last write.
            if (deviceId < 1)
                return null;
            DeviceInfo deviceInfo = GetDeviceInfo(deviceId);
            if (deviceInfo != null)
                return deviceInfo;
            deviceInfo = AddDevice(deviceId, false);
            if (deviceInfo != null && saveTimeSpan != TimeSpan.MaxValue)
                this.SaveToCache(saveTimeSpan);
            return deviceInfo;
        }

        /// <summary>
        /// While updates are locked, public callers (cacheIfLocked true) only queue the ref and get
        /// null. Otherwise the device is fetched from HomeSeer. If it is missing, HomeSeer is asked
        /// to save events and devices and the lookup is tried once more; if it is still missing, a
        /// warning is logged and null returned.
        /// </summary>
        private DeviceInfo AddDevice(int deviceId, bool cacheIfLocked)
        {
            if (deviceChangeList != null)
            {
                if (cacheIfLocked)
                {
                    deviceChangeList.DevicesAdded.Add(deviceId);
                    return null;
                }
            }
            try
            {
                DeviceClass dv = (DeviceClass)plugin.HsApplication?.GetDeviceByRef(deviceId);
                if (dv == null)
                {
                    try
                    {
                        plugin.HsApplication?.SaveEventsDevices();
                        dv = (DeviceClass)plugin.HsApplication?.GetDeviceByRef(deviceId);
                    }
                    catch (Exception e) { Utilities.WriteExceptionLog(plugin, e, "AddDevice:SaveEventsDevices"); }
                    if (dv == null)
                    {
                        Utilities.WriteWarningLog(plugin, "Device " + deviceId + " added but could not be accessed by plugin");
                        return null;
                    }
                }
                return AddDevice(plugin.HsApplication, dv);
            }
            catch (Exception e) { Utilities.WriteExceptionLog(plugin, e, "AddDevice"); return null; }
        }

        /// <summary>
        /// Adds straight into the live collections.
        /// </summary>
        internal DeviceInfo AddDevice(HomeSeerAPI.IHSApplication HsApplication, DeviceClass dv)
        {
            return this.AddDevice(HsApplication, dv, this.devicesInfos, this.virtualDevicesInfos, this.tagsToVirtualDevices);
        }

        /// <summary>
        /// A ref that is already known returns its existing entry without counting a change. A new
        /// ref bumps ChangeCount, marks the cache dirty and builds a DeviceInfo from HomeSeer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private DeviceInfo AddDevice(HomeSeerAPI.IHSApplication HsApplication, DeviceClass dv, Dictionary<int, DeviceInfo> tempDevicesInfos, ISet<int> tempVirtualDevicesInfos, Dictionary<string, ISet<int>> tempTagsToVirtualDevices)
        {
            int deviceRef = dv.get_Ref(HsApplication);
            DeviceInfo deviceInfo;
            if (tempDevicesInfos.TryGetValue(deviceRef, out deviceInfo))
                return deviceInfo;
            ChangeCount++;
            cacheDirty = true;
            deviceInfo = new DeviceInfo(plugin, HsApplication, dv, tagPrefix, PreReadControls);
            return ProcessDeviceInfo(deviceInfo, tempDevicesInfos, tempVirtualDevicesInfos, tempTagsToVirtualDevices);
        }

        /// <summary>
        /// Builds the full name, then stores the entry; Dictionary.Add throws on a ref that is
        /// already present, so both callers pass refs not yet in the map. A non-blank VirtualDevice
        /// is a tag key: the ref joins that tag's set when tags are on, and it always joins the
        /// virtual set. Otherwise the ref is removed from the virtual set.
        /// </summary>
        private DeviceInfo ProcessDeviceInfo(DeviceInfo deviceInfo, Dictionary<int, DeviceInfo> tempDevicesInfos, ISet<int> tempVirtualDevicesInfos, Dictionary<string, ISet<int>> tempTagsToVirtualDevices)
        {
            deviceInfo.BuildFullName(this, this.bUseLocation2, this.bLocationFirst);
            tempDevicesInfos.Add(deviceInfo.ReferenceId, deviceInfo);

            if (!string.IsNullOrWhiteSpace(deviceInfo.VirtualDevice))
            {
                if (tagPrefix != null)
                {
                    ISet<int> set;
                    if (!tempTagsToVirtualDevices.TryGetValue(deviceInfo.VirtualDevice, out set) || set == null)
                    {
                        set = new HashSet<int>();
                        tempTagsToVirtualDevices[deviceInfo.VirtualDevice] = set;
                    }
                    set.Add(deviceInfo.ReferenceId);
                }
                tempVirtualDevicesInfos.Add(deviceInfo.ReferenceId);
            }
            else
                tempVirtualDevicesInfos.Remove(deviceInfo.ReferenceId);
            return deviceInfo;
        }

        /// <summary>
        /// Update a device
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns>The changes found on the device</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeviceChange UpdateDevice(int deviceId, HashSet<string> changeDescription = null)
        {
            return UpdateDevice(deviceId, true, changeDescription);
        }

        /// <summary>
        /// While locked, queues the change and returns None. Otherwise it reloads the device from
        /// HomeSeer, and a change to either location bumps LocationChangeCount; any exception gives
        /// None.
        /// </summary>
        private DeviceChange UpdateDevice(int deviceId, bool cacheIfLocked, HashSet<string> changeDescription = null)
        {
            if (deviceChangeList != null)
            {
                if (cacheIfLocked)
                {
                    deviceChangeList.DevicesChanged.Add(new Tuple<int, HashSet<string>>(deviceId, changeDescription));
                    return DeviceChange.None;
                }
            }
            try
            {
                DeviceClass dv = (DeviceClass)plugin.HsApplication.GetDeviceByRef(deviceId);
                if (dv == null)
                {
                    Utilities.WriteWarningLog(plugin, "Device " + deviceId + " updated but could not be accessed by plugin");
                    return DeviceChange.None;
                }
                DeviceChange deviceChange = UpdateDevice(plugin.HsApplication, dv, deviceId, changeDescription);
                if ((deviceChange & (DeviceChange.Location1 | DeviceChange.Location2)) != DeviceChange.None)
                    LocationChangeCount++;
                return deviceChange;
            }
            catch { return DeviceChange.None; }
        }

        /// <summary>
        /// Refs not in the map are ignored rather than added. DeviceInfo.UpdateDevice reports what
        /// changed as flags. Full names are rebuilt only for name, location, type or relationship
        /// changes, while any change bumps ChangeCount and marks the cache dirty.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeviceChange UpdateDevice(HomeSeerAPI.IHSApplication HsApplication, DeviceClass dv, int referenceId, HashSet<string> changeDescription = null)
        {
            DeviceInfo deviceInfo = GetDeviceInfo(referenceId);
            if (deviceInfo == null)
                return DeviceChange.None;

            string updateDeviceState = string.Empty;
            DeviceChange deviceChange = deviceInfo.UpdateDevice(plugin, HsApplication, dv, tagPrefix, PreReadControls, changeDescription, ref updateDeviceState);
            if (deviceChange != DeviceChange.None)
            {
                if ((deviceChange & (DeviceChange.Name | DeviceChange.Location1 | DeviceChange.Location2 | DeviceChange.DeviceType | DeviceChange.DeviceTypeString | DeviceChange.Relationships)) != DeviceChange.None)
                    deviceInfo.BuildFullName(this, this.bUseLocation2, this.bLocationFirst);
                ChangeCount++;
                cacheDirty = true;
            }
            return deviceChange;
        }

        /// <summary>
        /// Remove a device
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns>true if the device existed before being removed</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RemoveDevice(int deviceId)
        {
            return RemoveDevice(deviceId, true);
        }

        /// <summary>
        /// While locked, queues the ref and returns false. Otherwise it bumps both counters and
        /// removes the ref from the virtual tag map, the device map and the virtual set. With tags
        /// on, it also removes the ref from every tag's device set and drops tags left with no
        /// devices.
        /// </summary>
        private bool RemoveDevice(int referenceId, bool cacheIfLocked)
        {
            if (deviceChangeList != null)
            {
                if (cacheIfLocked)
                {
                    deviceChangeList.DevicesDeleted.Add(referenceId);
                    return false;
                }
            }
            ChangeCount++;
            LocationChangeCount++;
            cacheDirty = true;
            DeviceInfo di = GetDeviceInfo(referenceId);

            // Remove ref's from any virtual device list
            if (di != null && di.VirtualDevice != null && tagPrefix != null)
            {
                ISet<int> refs;
                // A virtual tag is removed from the map when its last device goes.
                if (tagsToVirtualDevices.TryGetValue(di.VirtualDevice, out refs) && refs != null)
                {
                    refs.Remove(referenceId);
                    if (refs.Count == 0)
                        tagsToVirtualDevices.Remove(di.VirtualDevice);
                }
            }

            lock (devicesInfos)
            {
                devicesInfos.Remove(referenceId);
            }
            virtualDevicesInfos.Remove(referenceId);

            if (this.tagPrefix == null)
                return true;

            List<string> keysToRemove = new List<string>();
            foreach (KeyValuePair<string, ISet<int>> pair in this.tagsToDevices)
            {
                ISet<int> set = pair.Value;
                if (set.Remove(referenceId) && set.Count == 0)
                    keysToRemove.Add(pair.Key);
            }
            foreach (string key in keysToRemove)
            {
                this.tagsToDevices.Remove(key);
            }
            this.devicesToAllTags.Remove(referenceId);
            return true;
        }

        /// <summary>
        /// true selects the trigger list, built from single-range controls, and false the action
        /// list, built from all controls. Both come from the last ApplyTags run outside editor
        /// mode, and a miss gives the shared empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<KeyValuePair<string, CAPIControl>> GetControlsForTag(string tag, bool singleValueRange)
        {
            if (tagPrefix == null)
                return EMPTY_LIST_CONTROLS;
            IList<KeyValuePair<string, CAPIControl>> list;
            if (singleValueRange)
            {
                if (this.tagsToTriggers.TryGetValue(tag, out list) && list != null)
                    return list;
            }
            else
            {
                if (this.tagsToActions.TryGetValue(tag, out list) && list != null)
                    return list;
            }
            return EMPTY_LIST_CONTROLS;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds every name under the dictionary lock. It runs when location settings change,
        /// after adopting a loaded cache and after ReadDevices swaps in a new map.
        /// </summary>
        private void UpdateDeviceFullNames()
        {
            lock (devicesInfos)
            {
                foreach (DeviceInfo deviceInfo in this.devicesInfos.Values)
                    deviceInfo.BuildFullName(this, this.bUseLocation2, this.bLocationFirst);
            }
        }

        /// <summary>
        /// Collects the status pairs of every device with the tag into a set, which drops only
        /// pairs that compare equal, and records each device as needing controls.
        /// </summary>
        private List<VSPair> BuildPairsForTag(string tag, ref ISet<int> devicesNeedingControls)
        {
            if (tagPrefix == null)
                return new List<VSPair>();
            HashSet<VSPair> newPairs = new HashSet<VSPair>();

            foreach (int deviceRef in GetDevicesForTag(tag))
            {
                DeviceInfo deviceInfo = GetDeviceInfo(deviceRef);
                if (deviceInfo == null)
                    continue;
                devicesNeedingControls.Add(deviceInfo.ReferenceId);
                foreach (VSPair pair in deviceInfo.GetControls(plugin.HsApplication, TimeSpan.MaxValue).StatusPairs)
                    newPairs.Add(pair);
            }
            return new List<VSPair>(newPairs);
        }

        /// <summary>
        /// Gathers controls by label across the tag's devices, ignoring case: blank labels are
        /// skipped and the first device offering a label wins. Toggle, Off and On, when present,
        /// are moved to the front in that order, and the remaining labels are sorted.
        /// </summary>
        private List<KeyValuePair<string, CAPIControl>> BuildControlsForTag(string tag, bool singleRangeEntry, ref ISet<int> devicesNeedingControls)
        {
            if (tagPrefix == null)
                return new List<KeyValuePair<string, CAPIControl>>();
            Dictionary<string, CAPIControl> tempMap = new Dictionary<string, CAPIControl>(StringComparer.InvariantCultureIgnoreCase);

            foreach (int deviceRef in GetDevicesForTag(tag))
            {
                DeviceInfo deviceInfo = GetDeviceInfo(deviceRef);
                if (deviceInfo == null)
                    continue;
                devicesNeedingControls.Add(deviceInfo.ReferenceId);
                foreach (CAPIControl cc in singleRangeEntry ? deviceInfo.GetControls(plugin.HsApplication, TimeSpan.MaxValue).SingleRangeControls : deviceInfo.GetControls(plugin.HsApplication, TimeSpan.MaxValue).AllControls)
                {
                    if (string.IsNullOrWhiteSpace(cc.Label))
                        continue;
                    if (tempMap.ContainsKey(cc.Label))
                        continue;
                    tempMap.Add(cc.Label, cc);
                }
            }

            string[] desiredOrder = { "Toggle", "Off", "On" };
            List<KeyValuePair<string, CAPIControl>> head = new List<KeyValuePair<string, CAPIControl>>();
            foreach (string desired in desiredOrder)
                if (tempMap.ContainsKey(desired))
                {
                    head.Add(new KeyValuePair<string, CAPIControl>(desired, tempMap[desired]));
                    tempMap.Remove(desired);
                }
            List<KeyValuePair<string, CAPIControl>> toreturn = new List<KeyValuePair<string, CAPIControl>>(tempMap);
            // Labels without a number come before labels with one. Between two numbered labels, a
            // purely numeric one comes after a mixed one. Otherwise the text with the number cut
            // out is compared, then the numbers when they start at the same index, then the
            // lengths, then the whole labels. When StringContainsNumber reports the digit span,
            // 'Dim 9%' and 'Dim 10%' both reduce to 'Dim %' at index 4, so 9 sorts first.
            toreturn.Sort(
                    delegate (KeyValuePair<string, CAPIControl> s1, KeyValuePair<string, CAPIControl> s2)
                    {
                        int s1NumericStart;
                        int s2NumericStart;
                        int s1NumericEnd;
                        int s2NumericEnd;
                        int s1Number;
                        int s2Number;
                        bool s1OnlyNumeric;
                        bool s2OnlyNumeric;
                        bool s1HasNumber = Utilities.StringContainsNumber(s1.Key, out s1NumericStart, out s1NumericEnd, out s1Number, out s1OnlyNumeric);
                        bool s2HasNumber = Utilities.StringContainsNumber(s2.Key, out s2NumericStart, out s2NumericEnd, out s2Number, out s2OnlyNumeric);
                        if (s1HasNumber && s2HasNumber)
                        {
                            if (s1OnlyNumeric && !s2OnlyNumeric)
                                return 1;
                            if (!s1OnlyNumeric && s2OnlyNumeric)
                                return -1;
                            string s1Minus = s1.Key.Remove(s1NumericStart, s1NumericEnd - s1NumericStart + 1);
                            string s2Minus = s2.Key.Remove(s2NumericStart, s2NumericEnd - s2NumericStart + 1);
                            int comparison = string.Compare(s1Minus, s2Minus, StringComparison.InvariantCultureIgnoreCase);
                            if (comparison != 0)
                                return comparison;
                            if (s1NumericStart == s2NumericStart && s1Number != s2Number)
                                return s1Number - s2Number;
                            int lengthDiff = s1.Key.Length - s2.Key.Length;
                            if (lengthDiff != 0)
                                return lengthDiff;
                        }
                        else
                        {
                            if (s1HasNumber)
                                return 1;
                            if (s2HasNumber)
                                return -1;
                        }
                        return string.Compare(s1.Key, s2.Key, StringComparison.InvariantCultureIgnoreCase);
                    });
            toreturn.InsertRange(0, head);
            return toreturn;
        }

        /// <summary>
        /// Builds display labels for each Status or Both pair of the given devices, keeping the
        /// first pair for each label, ignoring case. A single-value pair gives one label. A range
        /// pair gives one label per whole step from RangeStart to RangeEnd, so 0 to 100 makes 101
        /// lookups, and ranges wider than 256 are skipped. A device whose controls throw is
        /// skipped, and the ordering matches BuildControlsForTag.
        /// </summary>
        public List<KeyValuePair<string, VSPair>> BuildStatusListForDevices(ISet<int> devices, TimeSpan statusTimeout)
        {
            if (devices.Count == 0)
                return new List<KeyValuePair<string, VSPair>>();

            Dictionary<string, VSPair> tempMap = new Dictionary<string, VSPair>(StringComparer.InvariantCultureIgnoreCase);

            foreach (int deviceRef in devices)
            {
                DeviceInfo deviceInfo = GetDeviceInfo(deviceRef);
                if (deviceInfo == null)
                    continue;
                try
                {
                    foreach (VSPair statusPair in deviceInfo.GetControls(plugin.HsApplication, statusTimeout).StatusPairs)
                    {
                        if (statusPair.ControlStatus == HomeSeerAPI.ePairStatusControl.Both || statusPair.ControlStatus == HomeSeerAPI.ePairStatusControl.Status)
                        {
                            if (statusPair.PairType == HomeSeerAPI.VSVGPairs.VSVGPairType.SingleValue)
                            {
                                string str = GetStatusString(deviceRef, statusPair, statusPair.Value);
                                if (!string.IsNullOrWhiteSpace(str) && !tempMap.ContainsKey(str))
                                    tempMap.Add(str, statusPair);
                            }
                            else
                            {
                                if (Math.Abs(statusPair.RangeEnd - statusPair.RangeStart) > 256)
                                    continue;
                                for (double nextValue = statusPair.RangeStart; nextValue <= statusPair.RangeEnd; nextValue++)
                                {
                                    string display = GetStatusString(deviceRef, statusPair, nextValue);
                                    if (string.IsNullOrWhiteSpace(display) || tempMap.ContainsKey(display))
                                        continue;
                                    tempMap.Add(display, statusPair);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            string[] desiredOrder = { "Toggle", "Off", "On" };
            List<KeyValuePair<string, VSPair>> head = new List<KeyValuePair<string, VSPair>>();
            foreach (string desired in desiredOrder)
                if (tempMap.ContainsKey(desired))
                {
                    head.Add(new KeyValuePair<string, VSPair>(desired, tempMap[desired]));
                    tempMap.Remove(desired);
                }
            List<KeyValuePair<string, VSPair>> toreturn = new List<KeyValuePair<string, VSPair>>(tempMap);
            toreturn.Sort(
                    delegate (KeyValuePair<string, VSPair> s1, KeyValuePair<string, VSPair> s2)
                    {
                        int s1NumericStart;
                        int s2NumericStart;
                        int s1NumericEnd;
                        int s2NumericEnd;
                        int s1Number;
                        int s2Number;
                        bool s1OnlyNumeric;
                        bool s2OnlyNumeric;
                        bool s1HasNumber = Utilities.StringContainsNumber(s1.Key, out s1NumericStart, out s1NumericEnd, out s1Number, out s1OnlyNumeric);
                        bool s2HasNumber = Utilities.StringContainsNumber(s2.Key, out s2NumericStart, out s2NumericEnd, out s2Number, out s2OnlyNumeric);
                        if (s1HasNumber && s2HasNumber)
                        {
                            if (s1OnlyNumeric && !s2OnlyNumeric)
                                return 1;
                            if (!s1OnlyNumeric && s2OnlyNumeric)
                                return -1;
                            string s1Minus = s1.Key.Remove(s1NumericStart, s1NumericEnd - s1NumericStart + 1);
                            string s2Minus = s2.Key.Remove(s2NumericStart, s2NumericEnd - s2NumericStart + 1);
                            int comparison = string.Compare(s1Minus, s2Minus, StringComparison.InvariantCultureIgnoreCase);
                            if (comparison != 0)
                                return comparison;
                            if (s1NumericStart == s2NumericStart && s1Number != s2Number)
                                return s1Number - s2Number;
                            int lengthDiff = s1.Key.Length - s2.Key.Length;
                            if (lengthDiff != 0)
                                return lengthDiff;
                        }
                        else
                        {
                            if (s1HasNumber)
                                return 1;
                            if (s2HasNumber)
                                return -1;
                        }
                        return string.Compare(s1.Key, s2.Key, StringComparison.InvariantCultureIgnoreCase);
                    });
            toreturn.InsertRange(0, head);
            return toreturn;
        }

        /// <summary>
        /// Plain pairs are formatted with no scale or extra data. A pair with a scale or additional
        /// data needs the live HomeSeer device for its scale text and additional display data.
        /// </summary>
        private string GetStatusString(int deviceRef, VSPair statusPair, double value)
        {
            string ret = null;
            if (!statusPair.HasAdditionalData && !statusPair.HasScale)
                ret = statusPair.GetPairString(value, string.Empty, null);
            else
            {
                DeviceClass device = (DeviceClass)plugin.HsApplication.GetDeviceByRef(deviceRef);
                ret = statusPair.GetPairString(value, device.get_ScaleText(null), device.get_AdditionalDisplayData(null));
            }
            return ret;
        }

        /// <summary>
        /// These empty collections are shared by every instance and handed to callers as they are,
        /// so anything added to one would appear in every later empty result.
        /// </summary>
        [NonSerialized]
        protected static readonly IList<KeyValuePair<string, CAPIControl>> EMPTY_LIST_CONTROLS = new List<KeyValuePair<string, CAPIControl>>();
        [NonSerialized]
        protected static readonly ISet<string> EMPTY_SET_STRING = new HashSet<string>();
        [NonSerialized]
        protected static readonly ISet<int> EMPTY_SET_INT = new HashSet<int>();

        #endregion

        #region Protected Fields

        /// <summary>
        /// Serialized; null turns tags off. It is prepended to tag names in all API and
        /// NameValueCollection output, while the internal maps hold tags without it.
        /// </summary>
        protected string tagPrefix;

        /// <summary>
        /// Serialized device map keyed by HomeSeer reference. ReadDevices, AdoptFields and
        /// UpdateDeviceInfos replace it by assignment, and several methods lock on this dictionary
        /// object, so a lock taken on an earlier object does not cover the current one.
        /// </summary>
        protected Dictionary<int, DeviceInfo> devicesInfos;
        /// <summary>
        /// Refs of devices with a non-blank VirtualDevice.
        /// </summary>
        protected ISet<int> virtualDevicesInfos;
        /// <summary>
        /// Serialized map from tag to device refs, rebuilt by ApplyTags from note and rule tags and
        /// trimmed by RemoveDevice.
        /// </summary>
        protected Dictionary<string, ISet<int>> tagsToDevices;
        /// <summary>
        /// Serialized map from tag to virtual device refs, built by ProcessDeviceInfo from each
        /// device's VirtualDevice and toggled by SetVirtualDeviceEnabledForTag.
        /// </summary>
        protected Dictionary<string, ISet<int>> tagsToVirtualDevices;
        /// <summary>
        /// Maps each device to every tag it has from notes or rules. AddTagToDeviceMappings fills
        /// it, and HasCountOfDevicesToTagsChanged sums it.
        /// </summary>
        [NonSerialized]
        protected Dictionary<int, ISet<string>> devicesToAllTags;
        /// <summary>
        /// Maps each device to its rule-derived tags only.
        /// </summary>
        [NonSerialized]
        protected Dictionary<int, ISet<string>> devicesToRuleTags;
        /// <summary>
        /// Caches the intersection of note and rule tags per device for GetDeviceTags with Both; it
        /// is filled on first request.
        /// </summary>
        [NonSerialized]
        protected Dictionary<int, ISet<string>> devicesToBothTags;
        /// <summary>
        /// Maps each tag to its trigger controls in display order.
        /// </summary>
        [NonSerialized]
        protected Dictionary<string, IList<KeyValuePair<string, CAPIControl>>> tagsToTriggers;
        [NonSerialized]
        protected Dictionary<string, IList<KeyValuePair<string, CAPIControl>>> tagsToActions;
        /// <summary>
        /// Maps each tag to the status pairs read by ApplyControlsToVirtualDevices. ApplyTags
        /// overwrites the entry for each known tag but does not clear the map.
        /// </summary>
        [NonSerialized]
        protected Dictionary<string, IList<VSPair>> tagsToVsPairs;
        /// <summary>
        /// Every known tag: note tags, rule names and names given to AddTag.
        /// </summary>
        [NonSerialized]
        protected ISet<string> allTags;
        [NonSerialized]
        protected ISet<string> tagsWithControls;
        /// <summary>
        /// Lazy caches behind Tags, TagsWithTriggerControls and TagsWithActionControls; null means
        /// the collection is rebuilt on the next read.
        /// </summary>
        [NonSerialized]
        private NameValueCollection allTagsCollection;
        [NonSerialized]
        private NameValueCollection tagsWithTriggerControlsCollection;
        [NonSerialized]
        private NameValueCollection tagsWithActionControlsCollection;
        #endregion

    }
}
