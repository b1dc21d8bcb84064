using HomeSeerAPI;
using Hspi;
using Scheduler;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace AlbeRix
{
    /// <summary>
    /// This base class owns the device info cache, tag rules, the one-second timer and the optional
    /// background event queue. Subclasses override the protected On* handlers, and only the
    /// overridden ones are dispatched.
    /// </summary>
    public abstract class AlbeRixPluginBase : HspiBase2
    {
        protected CancellationTokenSource CancellationTokenSource { get; private set; }
        protected int PluginDeviceCount { get; private set; }
        public bool IsInitialized { get; private set; }
        public bool IsLicensed { get; protected set; }
        protected uint EventCallbacks { get; set; }
        protected bool BackgroundEvents { get; private set; }
        protected Thread BackgroundEventsThread { get; private set; }

        public enum LogLevels
        {
            Inherit = int.MinValue,
            Trace = -20,
            Debug = -10,
            Info = 0,
            Warning = 10,
            Error = 20,
            Exceptions = 30,
            NoLogging = int.MaxValue
        }

        public LogLevels LogLevel { get; set; }
        public bool TrackDeviceValues { get; private set; }

        protected AlbeRixPluginBase(bool backgroundEvents = false, bool trackDeviceValues = true) : this(null, ReadDevicesEnum.PreRead, ReadControlsEnum.OnDemmand, backgroundEvents, trackDeviceValues) { }
        /// <summary>
        /// A null tagPrefix disables tag rules. The cache is created here, so it exists before
        /// InitIO, while the timer, queue and thread are created later.
        /// </summary>
        protected AlbeRixPluginBase(String tagPrefix, ReadDevicesEnum preReadDevices, ReadControlsEnum preReadControls, bool backgroundEvents = false, bool trackDeviceValues = true)
        {
            this.tagPrefix = tagPrefix;
            this.timerCallbacks = new List<TimerCallbackResult>();
            this.devicesAddedOrRemoved = new ConcurrentDictionary<int, bool>();
            this.DeviceInfoCache = new DeviceInfoCache(this, tagPrefix, preReadDevices, preReadControls, trackDeviceValues);
            this.BackgroundEvents = backgroundEvents;
            this.TrackDeviceValues = trackDeviceValues;
        }

        /// <summary>
        /// Performs the work of HSPI::InitIO.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public override string InitIO(string port)
        {
            try
            {
                const string cOverrideName = "updater_override.txt";
                // A relative path is resolved against the process working directory. The file is
                // removed only when its last line starts with this plugin's Name, compared
                // case-insensitively, and any I/O error is ignored.
                if (File.Exists(cOverrideName))
                {
                    var lines = File.ReadAllLines(cOverrideName);
                    if (lines.Length > 0)
                    {
                        if (lines[lines.Length - 1].StartsWith(Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            File.Delete(cOverrideName);
                        }
                    }
                }
            }
            catch { }

            try
            {
                this.OnSetupChangeOverridden = this.IsDerived(nameof(OnSetupChange));
                this.OnDeviceAddedOverridden = this.IsDerived(nameof(OnDeviceAdded));
                this.OnDeviceDeletedOverridden = this.IsDerived(nameof(OnDeviceDeleted));
                this.OnDeviceModifiedOverridden = this.IsDerived(nameof(OnDeviceModified));
                this.OnEventAddedOverridden = this.IsDerived(nameof(OnEventAdded));
                this.OnEventDeletedOverridden = this.IsDerived(nameof(OnEventDeleted));
                this.OnEventChangeOverridden = this.IsDerived(nameof(OnEventChange));
                this.OnGroupAddedOverridden = this.IsDerived(nameof(OnGroupAdded));
                this.OnGroupDeletedOverridden = this.IsDerived(nameof(OnGroupDeleted));
                this.OnGroupChangeOverridden = this.IsDerived(nameof(OnGroupChange));
                this.OnDeviceValueSetOverridden = this.IsDerived(nameof(OnDeviceValueSet));
                this.OnDeviceValueChangeOverridden = this.IsDerived(nameof(OnDeviceValueChange));
                this.OnDeviceStringChangeOverridden = this.IsDerived(nameof(OnDeviceStringChange));
                this.OnLogOverridden = this.IsDerived(nameof(OnLog));
                this.OnTagsChangedOverridden = this.IsDerived(nameof(OnTagsChanged));
                this.OnUserEventOverridden = this.IsDerived(nameof(OnUserEvent));
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "InitIO:IsDerived");
            }

            try
            {
                // Tag rules exist only when a tag prefix was given to the constructor. With a null
                // prefix, Rules stays unset and the ApplyTags calls below are skipped.
                if (this.tagPrefix != null)
                {
                    this.Rules = new TagRules();
                    this.Rules.Load(this, this.tagPrefix);
                }

                // This is created before the background thread and the device-read work items,
                // since both capture its Token.
                this.CancellationTokenSource = new CancellationTokenSource();

                if (this.BackgroundEvents)
                {
                    if (this.BackgroundEventQueue == null)
                    {
                        // Bounding the queue at 4096 items limits memory use if handlers fall
                        // behind. Producers block rather than drop events.
                        this.BackgroundEventQueue = new BlockingCollection<Tuple<int, int, object, object>>(4096);
                    }

                    if (this.BackgroundEventsThread == null)
                    {
                        // IsBackground keeps this thread from holding the process open if
                        // ShutdownIO is never called.
                        this.BackgroundEventsThread = new Thread(this.BackgroundEventsLoop)
                        {
                            IsBackground = true
                        };
                        // The token is passed as the thread argument. The loop reads it as a
                        // CancellationToken, and ShutdownIO cancels it to end the thread.
                        this.BackgroundEventsThread.Start(this.CancellationTokenSource.Token);
                    }
                }

                if (this.DeviceInfoCache != null)
                {
                    this.DeviceInfoCache.ReadSettings();
                    bool appStarting = false;

                    try
                    {
                        // If AppStarting throws, for example because HomeSeer is not connected,
                        // appStarting stays false and the cache is loaded as if the app were
                        // already running.
                        appStarting = this.HS.AppStarting(false);
                    }
                    catch { }

                    var result = this.DeviceInfoCache.LoadFromCache(this.HS, appStarting, this.DeviceInfoCache.PreReadDevices == ReadDevicesEnum.PreRead);
                    // The work items keep the token, since ShutdownIO sets the source to null.
                    var token = this.CancellationTokenSource.Token;

                    switch (result)
                    {
                        // If the cache cannot be trusted, the devices are read fully in the
                        // foreground. InternalInitializationStatus will mark the plugin
                        // initialized only when that read reports EnumerationComplete.
                        case CacheStateEnum.NoTrust:
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                // The work item may start after ShutdownIO has cancelled. In that
                                // case no device read is started.
                                if (token.IsCancellationRequested)
                                    return;
                                this.DeviceInfoCache.ReadDevices(token, this.InternalInitializationStatus, this.DeviceInfoCache.PreReadDevices);
                            });
                            break;
                        default:
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                if (token.IsCancellationRequested)
                                    return;
                                // With a usable cache, initialization is reported complete at once
                                // using the cached device count, and the devices are then
                                // refreshed in the background. With FullTrust, that refresh only
                                // reads on demand.
                                this.InternalInitializationStatus(ReadDevicesStatusEnum.EnumerationComplete, this.DeviceInfoCache.Devices.Count, 0, null);
                                this.DeviceInfoCache.ReadDevices(token, this.InternalBackgroundInitializationStatus, result == CacheStateEnum.FullTrust ? ReadDevicesEnum.OnDemmand : this.DeviceInfoCache.PreReadDevices);
                            });
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "Exception in InitIO");
                // Returning the message signals a failed start to HomeSeer, and an empty string
                // means success.
                return ex.Message;
            }
            return String.Empty;
        }

        private bool IsDerived(String methodName)
        {
            // GetMethod with Instance|NonPublic finds the most-derived protected override, so its
            // DeclaringType is this base class only when no subclass has overridden the method.
            // Handlers that are not overridden are then neither queued nor called.
            return this.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).DeclaringType != typeof(AlbeRixPluginBase);
        }

        private void InternalInitializationStatus(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, String currentDeviceName)
        {
            if (currentDeviceName != null && readDevicesStatus == ReadDevicesStatusEnum.EnumeratingDevices)
                Console.WriteLine("Currently foreground loading device {0}:{1}", currentDeviceRef, currentDeviceName);

            // PluginDeviceCount only ever grows, so the "Read n devices" status never counts down
            // during a read.
            if (deviceCount > this.PluginDeviceCount) this.PluginDeviceCount = deviceCount;
            this.InitializationStatus(readDevicesStatus, deviceCount, currentDeviceRef, currentDeviceName);
            // The IsInitialized check makes the one-time setup below run only for the first
            // EnumerationComplete, even if the status is reported again.
            if (readDevicesStatus == ReadDevicesStatusEnum.EnumerationComplete && IsInitialized == false)
            {
                this.IsInitialized = true;
                // The 5000 ms start delay holds back the first timer tick for five seconds after
                // initialization.
                this.StartTimer(5 * 1000);

                if (this.tagPrefix != null)
                    this.DeviceInfoCache.ApplyTags(this.Rules, editorMode: false, verbose: false);

                if (this.DeviceInfoCache != null)
                {
                    // These callbacks are registered only after the device cache is populated, so
                    // value and config events cannot reach a partly built cache. Value events are
                    // skipped when values are not tracked.
                    this.EventCallbacks |= (uint)(HomeSeerAPI.Enums.HSEvent.SETUP_CHANGE | HomeSeerAPI.Enums.HSEvent.CONFIG_CHANGE);
                    if (this.TrackDeviceValues)
                        this.EventCallbacks |= (uint)(HomeSeerAPI.Enums.HSEvent.VALUE_CHANGE | HomeSeerAPI.Enums.HSEvent.VALUE_SET | HomeSeerAPI.Enums.HSEvent.STRING_CHANGE);
                }

                if (this.EventCallbacks != 0)
                {
                    // Each flag bit set in EventCallbacks is registered separately with HomeSeer.
                    // Bits that match no HSEvent value are never registered.
                    foreach (HomeSeerAPI.Enums.HSEvent value in Enum.GetValues(typeof(HomeSeerAPI.Enums.HSEvent)))
                    {
                        if ((this.EventCallbacks & (uint)value) != 0)
                        {
                            this.Callback.RegisterEventCB(value, this.PluginName, this.InstanceFriendlyName());
                        }
                    }
                }
            }
        }

        private void InternalBackgroundInitializationStatus(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, String currentDeviceName)
        {
            if (deviceCount > this.PluginDeviceCount) this.PluginDeviceCount = deviceCount;
            if (currentDeviceName != null && readDevicesStatus == ReadDevicesStatusEnum.EnumeratingDevices)
                Console.WriteLine("Currently background updating device {0}:{1}", currentDeviceRef, currentDeviceName);

            this.BackgroundInitializationStatus(readDevicesStatus, deviceCount, currentDeviceRef, currentDeviceName);
         }

        /// <summary>
        /// Override this to perform additional actions to track initialization status
        /// </summary>
        /// <param name="readDevicesStatus">Status of device enumeration</param>
        /// <param name="deviceCount">Number of devices enumerated</param>
        /// <param name="currentDeviceRef">Reference to the current device being enumerated. May be zero.</param>
        /// <param name="currentDeviceName">The current fully qualified device name. May be null.</param>
        /// <returns></returns>
        protected virtual void InitializationStatus(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, String currentDeviceName)
        {
        }

        /// <summary>
        /// Override this to perform additional actions to track initialization status
        /// </summary>
        /// <param name="readDevicesStatus">Status of device enumeration</param>
        /// <param name="deviceCount">Number of devices enumerated</param>
        /// <param name="currentDeviceRef">Reference to the current device being enumerated. May be zero.</param>
        /// <param name="currentDeviceName">The current fully qualified device name. May be null.</param>
        /// <returns></returns>
        protected virtual void BackgroundInitializationStatus(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, String currentDeviceName)
        {
        }


        /// <summary>
        /// Called by HomeSeer to determine the status of the plugin.
        /// </summary>
        /// <returns></returns>
        public override IPlugInAPI.strInterfaceStatus InterfaceStatus()
        {
            IPlugInAPI.strInterfaceStatus retVal = new IPlugInAPI.strInterfaceStatus();
            // Initialization takes precedence over licensing: an unlicensed plugin still reports
            // INFO with the device count until the cache is loaded.
            if (IsInitialized == false)
            {
                retVal.intStatus = IPlugInAPI.enumInterfaceStatus.INFO;
                retVal.sStatus = "Read " + PluginDeviceCount + " devices.";
            }
            else if (IsLicensed == true)
            {
                retVal.intStatus = IPlugInAPI.enumInterfaceStatus.OK;
                retVal.sStatus = "Initialized";
            }
            else
            {
                retVal.intStatus = IPlugInAPI.enumInterfaceStatus.WARNING;
                retVal.sStatus = "Not Licensed";
            }
            return retVal;
        }

        /// <summary>
        /// Perform clean up as things are being unloaded.
        /// </summary>
        public override void ShutdownIO()
        {
            base.ShutdownIO();
            if (this.CancellationTokenSource != null)
            {
                // Cancelling first lets BackgroundEventsLoop leave its blocking Take before the
                // Join below. Setting the source to null makes a second ShutdownIO skip this step.
                this.CancellationTokenSource.Cancel();
                this.CancellationTokenSource = null;
            }

            if (this.BackgroundEventsThread != null)
            {
                // The Join is bounded at 10 seconds, so a handler that hangs cannot stall shutdown
                // indefinitely. The thread is background, so it will not keep the process alive.
                this.BackgroundEventsThread.Join(10 * 1000);
                this.BackgroundEventsThread = null;
            }

            // The timer is stopped before the cache is saved and cleared, so no timer callback can
            // touch the cache afterwards.
            this.StopTimer();

            if (this.DeviceInfoCache != null)
            {
                bool shuttingDown = false;
                try
                {
                    // Saving the device info cache calls some HS APIs which are not valid when you need to get settings.
                    shuttingDown = this.HS.ShuttingDown;
                }
                catch (NullReferenceException) { }
                catch (Exception ex)
                {
                    // A disconnected client is expected during shutdown and is treated as not
                    // shutting down. Any other failure is rethrown.
                    if (!ex.Message.StartsWith("Client is not connected", StringComparison.OrdinalIgnoreCase))
                        throw;
                }
                this.DeviceInfoCache.SaveToCache(shuttingDown);
                // DeviceInfoCache is null from here on, and every later use of it elsewhere is
                // guarded with ?. or a null check.
                this.DeviceInfoCache = null;
            }

            try
            {
                // Links are unregistered only while HomeSeer is still running. Errors from a
                // dropped connection are ignored.
                if (this.HS != null && this.HS.ShuttingDown == false)
                {
                    this.Callback?.UnRegisterAllLinks(PluginName);
                }
            }
            catch { }
        }


        /// <summary>
        /// The smallest version of most HomeSeer APIs.  Useful if you need to call APIs in a generic way when multiple 
        /// HomeSeer API are supported.
        /// </summary>
        public IHSApplication HsApplication => HS;

        /// <summary>
        /// The smallest version of most HomeSeerCallback APIs.  Useful if you need to call APIs in a generic way when multiple 
        /// HomeSeer API are supported.
        /// </summary>
        public IAppCallbackAPI HsCallback => Callback;

        /// <summary>
        /// Removes spaces and hyphens from the Name.
        /// </summary>
        /// <returns></returns>
        public virtual string ShortName()
        {
            // For example, "My-Plugin X" becomes "MyPluginX". Only spaces and hyphens are removed.
            return PluginName.Replace(" ", "").Replace("-", "");
        }

        /// <summary>
        /// The plugin name.
        /// </summary>
        public string PluginName => this.GetName();

        /// <summary>
        /// The name of the ini file used by HS3 to store settings for this plugin.  
        /// This will be {configDir}\{ShortName}.ini
        /// </summary>
        /// <returns></returns>
        public virtual string IniFileName()
        {
            return ShortName() + ".ini";
        }

        /// <summary>
        /// The name of the data file used by HS3 to store settings for this plugin.  
        /// This will be {dataDir}\{ShortName}.dat
        /// </summary>
        /// <returns></returns>
        public virtual string DataFileName()
        {
            return ShortName() + ".dat";
        }


        /// <summary>
        /// The current device info cache.  Note that this will be random device object accessed, however,
        /// all accesses to the device info cache object itself are thread safe.
        /// </summary>
        public DeviceInfoCache DeviceInfoCache { get; protected set; }

        /// <summary>
        /// Obtains a copy of the device info cache.  Returns null if the device info cache has not been fully populated.
        /// When returning the device info cache across an AppDomain Boundry, ensure that all elements of Device Info Cache
        /// and its elements are marked with the Serializable attribute.  Also, populate the fields SerializationInfoFields and SeralizeValue
        /// in the plugin main class.  This will automatically unpack generic DeviceClass objects that are not marked with the Serializable attribute.
        /// This will allow the target app domain to play games in order to cast the device into specific objects.  For example: JavaScript.
        /// </summary>
        /// <param name="apiVersion">Version of the API you support.  Currently called should pass -1.</param>
        /// <param name="requiredSerialVersionUID">The UID for the DeviceInfo class.</param>
        /// <param name="readControlsEnum">A bitmask for the ReadControlsEnum enumeration.  The base value of ReadControlsEnum.DoNotRead prevents the control array from being added.
        /// When not reading the controls, many of the DeviceClass type specific elements will not be added as well.</param>
        /// <returns>When an exception is encountered, returns null.</returns>
        public IList<object> GetDeviceInfoCache(long apiVersion, long requiredSerialVersionUID, int readControlsEnum, int readDevicesEnum = 1, bool trackDeviceValues = true)
        {
            // The ints are cast straight to the enums without range checks. This returns null when
            // the cache has already been cleared by ShutdownIO.
            return this.DeviceInfoCache?.GetDeviceInfoCache(apiVersion, requiredSerialVersionUID, (ReadControlsEnum)readControlsEnum, (ReadDevicesEnum)readDevicesEnum, trackDeviceValues);
        }

        # region Timer and Sequencing APIs.

        private readonly Object sequenceTimerLock = new Object();

        [Serializable]
        public class TimerCallbackResult
        {
            private AlbeRixPluginBase Plugin { get; set; }
            internal System.Threading.TimerCallback TimerCallback { get; private set; }

            private int _Frequency;
            public int Frequency
            {
                get
                {
                    return this._Frequency;
                }
                set
                {
                    // Values below 1 are raised to 1 so the modulo test in OncePerSecond never
                    // divides by zero. A frequency of 0 or -5 therefore fires every tick.
                    this._Frequency = Math.Max(1, value);
                }
            }

            private bool _Enabled;
            public bool Enabled
            {
                get
                {
                    return this._Enabled;
                }
                set
                {
                    // Setting Enabled immediately re-evaluates whether the shared timer must run
                    // or stop, so enabling the first callback starts it and disabling the last one
                    // stops it.
                    this._Enabled = value;
                    this.Plugin.CheckTimers();
                }
            }

            internal TimerCallbackResult(AlbeRixPluginBase plugin, int frequencyInSeconds, System.Threading.TimerCallback timerCallback, bool enabled)
            {
                // The field is set rather than Enabled, whose setter would check the timers before
                // AddTimerCallback has put this callback in the list; AddTimerCallback checks after.
                this.Plugin = plugin;
                this.Frequency = frequencyInSeconds;
                this.TimerCallback = timerCallback;
                this._Enabled = enabled;
            }
        }

        private IList<TimerCallbackResult> timerCallbacks;

        protected TimerCallbackResult AddTimerCallback(int frequencyInSeconds, System.Threading.TimerCallback timerCallback, bool enabled = true)
        {
            TimerCallbackResult result;
            lock (this.sequenceTimerLock)
            {
                // The callback is created and added while holding sequenceTimerLock, so
                // OncePerSecond never enumerates timerCallbacks while this change is in progress.
                result = new TimerCallbackResult(this, frequencyInSeconds, timerCallback, enabled);
                this.timerCallbacks.Add(result);
            }
            // The timers are checked once the callback is in the list, outside the lock, so the
            // check is not deferred as one made from inside a timer tick is.
            this.CheckTimers();
            return result;
        }

        protected bool RemoveTimerCallback(TimerCallbackResult timerCallbackResult)
        {
            lock (this.sequenceTimerLock)
            {
                return timerCallbacks.Remove(timerCallbackResult);
            }
        }

        private Timer sequenceTimer;
        private volatile UInt32 elapsedSeconds;

        /// <summary>
        /// Calls StartTimer or TimerStop.  Called automatically when timerCallbacks is modified.
        /// </summary>
        /// <returns>true if the timer is started.  False if stopped.</returns>
        private bool CheckTimers()
        {
            bool atLeastOneEnabled = false;
            // TryEnter is used instead of lock because another thread, usually the timer thread
            // inside OncePerSecond, may hold sequenceTimerLock for a long time. Waiting here could
            // block the caller, so the recheck is deferred instead. A call on the thread that
            // already holds the lock, such as a timer callback, is deferred too, because
            // StopTimer would wait there for the running tick to finish.
            if (!Monitor.IsEntered(this.sequenceTimerLock) && Monitor.TryEnter(this.sequenceTimerLock))
            {
                try
                {
                    foreach (var timerCallback in this.timerCallbacks)
                    {
                        if (timerCallback.Enabled == false)
                            continue;

                        atLeastOneEnabled = true;
                        break;
                    }

                    // The timer runs only while at least one callback is enabled. Starting or
                    // stopping an already started or stopped timer is a no-op, because both
                    // methods check sequenceTimer for null.
                    return (atLeastOneEnabled) ? this.StartTimer() : this.StopTimer();
                }
                finally
                {
                    Monitor.Exit(this.sequenceTimerLock);
                }
            }
            else
            {
                // If we failed to get the sequenceTimerLock then the timer is being changed from within the timer.

                this.QueueBackgroundEvent((int)BackgroundEventsEnum.CheckTimers, 0, null, null);
                return false;
            }
        }

        /// <summary>
        /// Creates the timer if it doesn't exist.  
        /// </summary>
        /// <param name="startupDelay">Required delay before first operation in miliseconds.  Rounded down to whole seconds.</param>
        /// <returns></returns>
        private bool StartTimer(int startupDelay = 0)
        {
            lock (this.sequenceTimerLock)
            {
                if (this.sequenceTimer == null)
                {
                    // Integer division rounds the delay down to whole seconds. For example, 5500
                    // ms becomes 5000 ms. If now.Millisecond is 250, the first tick is due after
                    // 5000 + 750 = 5750 ms, which lands on a second boundary.
                    startupDelay = startupDelay / 1000 * 1000;

                    // Seconds need to appear to occur on second boundaries. Not sure if its necessary, but its pretty.
                    var now = DateTime.UtcNow;
                    var untilNextInterval = startupDelay + (1000 - now.Millisecond);

                    // The period is 1000 ms, but OncePerSecond calls Change on every tick to keep
                    // the ticks aligned to second boundaries.
                    this.sequenceTimer = new Timer(OncePerSecond, this, untilNextInterval, 1000);
                    return true;
                }
            }
            return false;
        }

        private bool StopTimer()
        {
            lock (this.sequenceTimerLock)
            {
                if (this.sequenceTimer != null)
                {
                    using (var waitHandle = new System.Threading.ManualResetEvent(false))
                    {
                        // Dispose(WaitHandle) signals the handle once any callback still running
                        // has finished. Waiting on it means no OncePerSecond call is still running
                        // after the timer is set to null. Dispose returns false if the timer was
                        // already disposed, and then there is nothing to wait for.
                        if (this.sequenceTimer.Dispose(waitHandle))
                        {
                            waitHandle.WaitOne();
                        }
                    }
                    this.sequenceTimer = null;
                    return true;
                }
            }
            return false;
        }
        #endregion Timer and Sequencing APIs.

        /// <summary>
        /// Parsed tags to implment alternate configuration in a very rapid way.  The tags property is thread safe.
        /// </summary>
        public virtual TagRules Rules
        {
            // Synchronized locks on this instance, so reading and replacing the rules, together
            // with the ApplyTags call in the setter, do not interleave between threads.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return this.rules;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this.rules = value;
                // Assigning new rules immediately re-tags the cached devices.
                this.DeviceInfoCache?.ApplyTags(this.rules, editorMode: false, verbose: false);
            }
        }
        protected TagRules rules;

        /// <summary>
        /// Returns the tag prefix or null if tag prefixes are disabled.
        /// </summary>
        public String TagPrefix => this.tagPrefix;
        string tagPrefix;

        public String BuildTagName(String tag)
        {
            if (this.TagPrefix == null)
                return tag;
            // For example, with prefix "ab:" the tag "Lights" becomes "ab:Lights". With no prefix,
            // the tag is returned unchanged.
            return this.TagPrefix + tag;
        }

        /// <summary>
        /// Identifies if the tag is in use by a trigger.
        /// </summary>
        /// <param name="tag">The Epsilon tag value.</param>
        /// <returns>The number of event triggers using the tag</returns>
        public virtual Int32 IsTagInUseByTrigger(String tag)
        {
            return 0;
        }

        /// <summary>
        /// Identifies if the tag is in use by a trigger.
        /// </summary>
        /// <param name="tag">The Epsilon tag value.</param>
        /// <returns>The number of event actions using the tag</returns>
        public virtual Int32 IsTagInUseByAction(String tag)
        {
            return 0;
        }

        /// <summary>
        /// Override to add or remove any dynamica virtual devices based on the DeviceInfoCache.  This is called very early on in the editor
        /// when using DynamicIncludeExcludeLists.  Developers using virtual controller devices can then use the editorDeviceInfoCache which
        /// is an independent copy of the DeviceInfoCache as they are configuring include lists for virtual controllers.
        /// </summary>
        /// <param name="editorDeviceInfoCache"></param>
        public virtual void AddOrRemoveVirtualDevices(DeviceInfoCache editorDeviceInfoCache)
        {
        }

        protected TagConfigPage TagConfigPage { get; set; }

        /// <summary>
        /// Identifies if the tag name is valid.
        /// </summary>
        /// <param name="tagPrefix">The tag prefix being used.</param>
        /// <param name="tag">The tag being tested.</param>
        public bool IsValidTagName(string tagPrefix, string tag)
        {
            // Null, empty and whitespace-only tags are rejected before any character checks, so
            // chars[0] below always exists.
            if (String.IsNullOrWhiteSpace(tag))
                return false;

            // Passing a null tagPrefix makes String.StartsWith throw ArgumentNullException, so
            // callers must supply a prefix. A tag that already carries the prefix, in any case, is
            // rejected.
            if (tag.StartsWith(tagPrefix, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if (tag.StartsWith("!", StringComparison.InvariantCultureIgnoreCase))
                return false;

            char[] chars = tag.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Whitespace, ':', '|' and ',' are rejected anywhere in the tag. For example,
                // "kitchen|on" fails, while "kitchen_on" passes the loop.
                if (Char.IsWhiteSpace(chars[i]) || chars[i] == ':' || chars[i] == '|' || chars[i] == ',')
                    return false;
            }
            // The first character must be a letter or digit, so "_kitchen" is rejected even though
            // '_' is allowed later in the tag.
            return Char.IsLetter(chars[0]) || Char.IsDigit(chars[0]);
        }


        /// <summary>
        /// Callback triggered when plugin setup changes.  This can happen very early on if HomeSeer thinks devices were updated.
        /// </summary>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnSetupChange()
        {
        }

        /// <summary>
        /// Called after a device with reference device ref was added.
        /// </summary>
        /// <param name="deviceRef">The new device ref.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnDeviceAdded(int deviceRef)
        {
        }

        /// <summary>
        /// Called after a device with reference deviceRef is removed.
        /// </summary>
        /// <param name="deviceRef">deviceRef.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnDeviceDeleted(int deviceRef)
        {
        }

        /// <summary>
        /// Called after a device with reference devicRef is modified.
        /// </summary>
        /// <param name="deviceRef">Reference of the modified device</param>
        /// <param name="deviceChanges">Flag indicating the changes made to the device.  May be DeviceChange.Unkonwn if the changes could not be determined.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnDeviceModified(int deviceRef, DeviceChange deviceChanges)
        {
        }

        /// <summary>
        /// Called after a new event was added to HomeSeer.
        /// </summary>
        /// <param name="eventRef">Reference of the new event.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnEventAdded(int eventRef)
        {
        }

        /// <summary>
        /// Called after an event with reference eventRef is removed from HomeSeer
        /// </summary>
        /// <param name="eventRef">Event reference in HomeSeer</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnEventDeleted(int eventRef)
        {
        }

        /// <summary>
        /// Called after an event in HomeSeer is changed.
        /// </summary>
        /// <param name="eventRef">Refrence of the event modified.</param>
        /// <param name="changeDescription">Type of change that occurred to the event</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnEventChange(int eventRef, EventChange changeDescription)
        {
        }

        /// <summary>
        /// Called after a new group was added to HomeSeer.
        /// </summary>
        /// <param name="groupRef">Reference of the new group.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnGroupAdded(int groupRef)
        {
        }

        /// <summary>
        /// Called after a group with reference eventRef is removed from HomeSeer
        /// </summary>
        /// <param name="groupRef">Group reference in HomeSeer</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnGroupDeleted(int groupRef)
        {
        }

        /// <summary>
        /// Called after an group in HomeSeer is changed.
        /// </summary>
        /// <param name="groupRef">Refrence of the group modified.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnGroupChange(int groupRef)
        {
        }

        /// <summary>
        /// Called after the value of a device is set by HomeSeer.
        /// </summary>
        /// <param name="deviceRef">Device reference of device whose value was changed.</param>
        /// <param name="oldValue">Old device value</param>
        /// <param name="newValue">New device value</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnDeviceValueSet(int deviceRef, double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Called after the value of a device changes in HomeSeer.
        /// </summary>
        /// <param name="deviceRef">Device reference of device whose value was changed.</param>
        /// <param name="oldValue">Old device value</param>
        /// <param name="newValue">New device value</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnDeviceValueChange(int deviceRef, double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Called after the string for the device has been set or changed in HomeSeer
        /// </summary>
        /// <param name="deviceRef">Device refernec</param>
        /// <param name="isChange">True if the string was set meaning as a result of  a user request.  False if the string changed in response to a poll of the device.</param>
        /// <param name="newDeviceString">The new string.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnDeviceStringChange(int deviceRef, bool isChange, string newDeviceString)
        {
        }

        /// <summary>
        /// Called when a log entry is entered into HomeSeer.
        /// </summary>
        /// <param name="log">The log entered.</param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnLog(String log)
        {
        }

        /// <summary>
        /// Called when device tags are changed.
        /// </summary>
        /// <param name="deviceRef"></param>
        /// <param name="tags"></param>
        /// <remarks>
        /// Derived classes must return from this method as fast as possibl to avoid affecting HomeSeer.  Time consuming operations
        /// should be queued for asynchronous processing.
        /// </remarks>
        protected virtual void OnTagsChanged(int deviceRef, ISet<String> tags)
        {
        }
        protected virtual void OnUserEvent(int typeId, int deviceOrEventRef, Object value1, Object value2)
        {
        }

        /// <summary>
        /// The values start at int.MinValue so that the built-in ids never collide with the small
        /// ids a subclass passes to QueueBackgroundEvent for OnUserEvent. CheckTimers sits at
        /// int.MinValue + 100, leaving room for more built-in events before it.
        /// </summary>
        protected enum BackgroundEventsEnum
        {
            OnSetupChange = int.MinValue,
            OnDeviceAdded,
            OnDeviceDeleted,
            OnDeviceModified,
            OnEventAdded,
            OnEventDeleted,
            OnEventChange,
            OnGroupAdded,
            OnGroupDeleted,
            OnGroupChange,
            OnDeviceValueSet,
            OnDeviceValueChange,
            OnDeviceStringChange,
            OnLog,
            OnTagsChanged,
            CheckTimers = int.MinValue + 100
        }

        private ConcurrentDictionary<int, bool> devicesAddedOrRemoved;
        /// <summary>
        /// These flags default to true, so if the reflection checks in InitIO fail, every handler
        /// is still dispatched and the empty base versions simply do nothing.
        /// </summary>
        private bool OnSetupChangeOverridden = true;
        private bool OnDeviceAddedOverridden = true;
        private bool OnDeviceDeletedOverridden = true;
        private bool OnDeviceModifiedOverridden = true;
        private bool OnEventAddedOverridden = true;
        private bool OnEventDeletedOverridden = true;
        private bool OnEventChangeOverridden = true;
        private bool OnGroupAddedOverridden = true;
        private bool OnGroupDeletedOverridden = true;
        private bool OnGroupChangeOverridden = true;
        private bool OnDeviceValueSetOverridden = true;
        private bool OnDeviceValueChangeOverridden = true;
        private bool OnDeviceStringChangeOverridden = true;
        private bool OnLogOverridden = true;
        private bool OnTagsChangedOverridden = true;
        private bool OnUserEventOverridden = true;

        public void CallbackIgnoreDeviceAdded(int deviceRef)
        {
            // This marks a device the plugin is adding itself, so the next CONFIG_CHANGE for this
            // ref does not reach OnDeviceAdded or the cache. Marking it again just overwrites the
            // entry.
            this.devicesAddedOrRemoved.AddOrUpdate(deviceRef, true, (arg1, arg2) => true);
        }

        /// <summary>
        /// This is the counterpart of CallbackIgnoreDeviceAdded for devices the plugin removes
        /// itself. The next CONFIG_CHANGE for the ref is skipped.
        /// </summary>
        public void CallbackIgnoreDeviceDeleted(int deviceRef)
        {
            this.devicesAddedOrRemoved.AddOrUpdate(deviceRef, false, (arg1, arg2) => false);
        }

        public override void HSEvent(HomeSeerAPI.Enums.HSEvent eventType, object[] parameters)
        {
            try
            {
                // Events arriving after shutdown has begun are dropped before any parameters are
                // read.
                if (this.Shutdown)
                    return;
                switch (eventType)
                {
                    case HomeSeerAPI.Enums.HSEvent.VALUE_CHANGE:
                        {
                            // HomeSeer supplies the new value at index 2, the old value at index 3
                            // and the device ref at index 4. A missing or unconvertible parameter
                            // throws into the catch-all below, and the event is ignored.
                            var oldValue = System.Convert.ToDouble(parameters[3]);
                            var newValue = System.Convert.ToDouble(parameters[2]);
                            var deviceRef = System.Convert.ToInt32(parameters[4]);

                            bool differentValue = false;
                            // Because Double.Epsilon is the smallest positive double, any nonzero
                            // difference counts as a change. Only exactly equal values are
                            // reported as a value set.
                            if (Math.Abs(oldValue - newValue) > Double.Epsilon)
                            {
                                differentValue = true;
                            }


                            var deviceInfo = this.DeviceInfoCache?.GetDeviceInfo(deviceRef);
                            if (deviceInfo != null)
                            {
                                // The cached value is updated before the handlers run, so handlers
                                // that read it already see newValue.
                                deviceInfo.CachedGetValue = newValue;
                            }

                            if (differentValue)
                            {
                                if (this.OnDeviceValueChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceValueChange, deviceRef, oldValue, newValue))
                                {
                                    this.OnDeviceValueChange(deviceRef, oldValue, newValue);
                                }
                            }
                            else if (this.OnDeviceValueSetOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceValueSet, deviceRef, oldValue, newValue))
                            {
                                this.OnDeviceValueSet(deviceRef, oldValue, newValue);
                            }
                            break;
                        }

                    // VALUE_SET is handled exactly like VALUE_CHANGE: the comparison, not the
                    // HomeSeer event type, decides whether OnDeviceValueChange or OnDeviceValueSet
                    // is called.
                    case HomeSeerAPI.Enums.HSEvent.VALUE_SET:
                        {
                            var oldValue = System.Convert.ToDouble(parameters[3]);
                            var newValue = System.Convert.ToDouble(parameters[2]);
                            var deviceRef = System.Convert.ToInt32(parameters[4]);

                            bool differentValue = false;
                            if (Math.Abs(oldValue - newValue) > Double.Epsilon)
                            {
                                differentValue = true;
                            }


                            var deviceInfo = this.DeviceInfoCache?.GetDeviceInfo(deviceRef);
                            if (deviceInfo != null)
                            {
                                deviceInfo.CachedGetValue = newValue;
                            }

                            if (differentValue)
                            {
                                if (this.OnDeviceValueChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceValueChange, deviceRef, oldValue, newValue))
                                {
                                    this.OnDeviceValueChange(deviceRef, oldValue, newValue);
                                }
                            }
                            else if (this.OnDeviceValueSetOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceValueSet, deviceRef, oldValue, newValue))
                            {
                                this.OnDeviceValueSet(deviceRef, oldValue, newValue);
                            }
                            break;
                        }

                    case HomeSeerAPI.Enums.HSEvent.SETUP_CHANGE:
                        if (this.OnSetupChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnSetupChange))
                        {
                            this.OnSetupChange();
                        }
                        break;

                    case HomeSeerAPI.Enums.HSEvent.STRING_CHANGE:
                        // For STRING_CHANGE, the new string is at index 2 and the device ref at
                        // index 3. A non-string value at index 2 makes the cast throw, and the
                        // event is dropped by the catch-all.
                        var newDeviceString = (String)parameters[2];
                        var deviceRef2 = System.Convert.ToInt32(parameters[3]);

                        var deviceInfo2 = this.DeviceInfoCache?.GetDeviceInfo(deviceRef2);
                        if (deviceInfo2 != null)
                        {
                            deviceInfo2.CachedGetString = newDeviceString;
                        }

                        // isChange is always passed as true.
                        if (this.OnDeviceStringChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceStringChange, deviceRef2, true, newDeviceString))
                        {
                            this.OnDeviceStringChange(deviceRef2, true, newDeviceString);
                        }
                        break;

                    case HomeSeerAPI.Enums.HSEvent.LOG:
                        var dateTime = System.Convert.ToDateTime(parameters[1]);
                        var sourceName = parameters[2].ToString();
                        var log = parameters[3].ToString();
                        var logType = parameters[4].ToString();
                        var flags = parameters[5].ToString();
                        var refNumber = parameters[6].ToString();
                        var entryAge = parameters[7].ToString();
                        var msgType = parameters[8].ToString();
                        // Only the log text reaches OnLog. The queued item also carries the raw
                        // parameters in Item4, which the background loop does not pass on.
                        if (this.OnLogOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnLog, 0, log, parameters))
                        {
                            this.OnLog(log);
                        }
                        break;

                    case HomeSeerAPI.Enums.HSEvent.CONFIG_CHANGE:
                        // For CONFIG_CHANGE, parameters[1] is the object type (0 device, 1 event,
                        // 2 group), parameters[3] the ref, parameters[4] the action (0 none, 1
                        // add, 2 remove, 3 change) and parameters[5] a comma-separated list of
                        // detail names.
                        var objectType = Convert.ToInt32(parameters[1]);
                        var objectRef = Convert.ToInt32(parameters[3]);
                        var action = Convert.ToInt32(parameters[4]);
                        var details = parameters[5].ToString();
                        if (objectType == 0)
                        {
                            // Device
                            if (action != 0 && this.devicesAddedOrRemoved.ContainsKey(objectRef))
                            {
                                this.devicesAddedOrRemoved.TryRemove(objectRef, out var value);
                            }
                            else
                            {
                                switch (action)
                                {
                                    case 0: break;
                                    case 1:
                                        // Add
                                        {
                                            var tagsChanged = false;

                                            // Tags are reapplied only when the cache actually
                                            // added the device. Controls are pushed to virtual
                                            // devices only for devices whose tags changed.
                                            if (this.DeviceInfoCache?.AddDevice(objectRef) != null)
                                            {
                                                var changedDevices = this.DeviceInfoCache.ApplyTags(this.Rules, editorMode: false, verbose: false);
                                                if (changedDevices.Count > 0)
                                                {
                                                    this.DeviceInfoCache.ApplyControlsToVirtualDevices(changedDevices);
                                                }
                                                tagsChanged = true;
                                            }

                                            // OnDeviceAdded is raised even when the cache is null
                                            // or did not add the device. The cache is saved only
                                            // after a change the cache itself recorded.
                                            if (this.OnDeviceAddedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceAdded, objectRef))
                                            {
                                                this.OnDeviceAdded(objectRef);
                                            }

                                            if (tagsChanged)
                                            {
                                                this.DeviceInfoCache.SaveToCache(new TimeSpan(0, 5, 0), false);
                                            }
                                            break;
                                        }

                                    case 2:
                                    {
                                        // Remove
                                        var tagsChanged = false;

                                        // RemoveDevice must return true for tags to be recomputed.
                                        // A ref the cache never held still raises OnDeviceDeleted.
                                        if (this.DeviceInfoCache?.RemoveDevice(objectRef) == true)
                                        {
                                            var changedDevices = this.DeviceInfoCache.ApplyTags(this.Rules, editorMode: false, verbose: false);
                                            if (changedDevices.Count > 0)
                                            {
                                                this.DeviceInfoCache.ApplyControlsToVirtualDevices(changedDevices);
                                            }
                                            tagsChanged = true;
                                        }
                                        
                                        if (this.OnDeviceDeletedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceDeleted, objectRef))
                                        {
                                            this.OnDeviceDeleted(objectRef);
                                        }

                                        if (tagsChanged)
                                        {
                                            this.DeviceInfoCache.SaveToCache(new TimeSpan(0, 5, 0), false);
                                        }

                                        break;
                                    }

                                    case 3:
                                    {
                                        // Change
                                        var detailsHash = new HashSet<string>(details.Split(','));

                                        if (this.DeviceInfoCache != null)
                                        {
                                            var updateResult = this.DeviceInfoCache.UpdateDevice(objectRef, detailsHash);
                                            // When the cache reports no relevant change, the break
                                            // leaves the switch, so neither OnDeviceModified is
                                            // raised nor the cache saved.
                                            if (DeviceChange.None == updateResult)
                                            {
                                                // The device info cache handled everything.  No changes.
                                                break;
                                            }

                                            // These are the device properties that can affect tag
                                            // rules. Only these trigger a full ApplyTags;
                                            // value-only or display changes skip it.
                                            const DeviceChange cVirtualDeviceChanges = DeviceChange.Name | DeviceChange.Location1 | DeviceChange.Location2 | DeviceChange.Interface | DeviceChange.Address | DeviceChange.DeviceType | DeviceChange.DeviceTypeString | DeviceChange.AssociatedDevices | DeviceChange.UserNote | DeviceChange.Tags | DeviceChange.ExcludedTags;
                                            if ((updateResult & cVirtualDeviceChanges) != 0)
                                            {
                                                // This may be updating tags.
                                                var changedDevices = this.DeviceInfoCache.ApplyTags(this.Rules, editorMode: false, verbose: false);
                                                if (changedDevices.Count > 0)
                                                {
                                                    this.DeviceInfoCache.ApplyControlsToVirtualDevices(changedDevices);

                                                    // OnTagsChanged is raised only when ApplyTags
                                                    // reported at least one changed device. It receives
                                                    // the tags of objectRef, even when the changed
                                                    // devices were others.
                                                    if (this.OnTagsChangedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnTagsChanged, objectRef, this.DeviceInfoCache.GetDeviceTags(objectRef, TagTypeEnum.All)))
                                                    {
                                                        this.OnTagsChanged(objectRef, this.DeviceInfoCache.GetDeviceTags(objectRef, TagTypeEnum.All));
                                                    }
                                                }
                                            }

                                            if (this.OnDeviceModifiedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceModified, objectRef, updateResult))
                                            {
                                                this.OnDeviceModified(objectRef, updateResult);
                                            }

                                            this.DeviceInfoCache.SaveToCache(new TimeSpan(0, 5, 0), false);
                                        }
                                        else
                                        {
                                            // Without a cache, the two recognised detail names are
                                            // mapped to flags. For example, "Status_Support" alone
                                            // gives StatusSupport, while "Status_Support,Name"
                                            // gives Unknown | StatusSupport because one detail was
                                            // not recognised.
                                            DeviceChange lastLevel = DeviceChange.None;
                                            if (detailsHash.Remove("Status_Support")) lastLevel |= DeviceChange.StatusSupport;
                                            if (detailsHash.Remove("AdditionalDisplayData")) lastLevel |= DeviceChange.AdditonalDisplayData;
                                            if (detailsHash.Count == 0 && lastLevel != 0)
                                            {
                                                if (this.OnDeviceModifiedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceModified, objectRef, lastLevel))
                                                {
                                                    this.OnDeviceModified(objectRef, lastLevel);
                                                }
                                            }
                                            else
                                            {
                                                if (this.OnDeviceModifiedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnDeviceModified, objectRef, DeviceChange.Unknown | lastLevel))
                                                {
                                                    this.OnDeviceModified(objectRef, DeviceChange.Unknown | lastLevel);
                                                }
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        else if (objectType == 1)
                        {
                            // event
                            switch (action)
                            {
                                case 0: break;
                                case 1:
                                    // Add
                                    if (this.OnEventAddedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnEventAdded, objectRef))
                                    {
                                        this.OnEventAdded(objectRef);
                                    }
                                    break;
                                case 2:
                                    // Remove
                                    if (this.OnEventDeletedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnEventDeleted, objectRef))
                                    {
                                        this.OnEventDeleted(objectRef);
                                    }
                                    break;
                                case 3:
                                    // Change
                                    var detailsHash = new HashSet<string>(details.Split(','));
                                    // This follows the same rule as devices: only the four
                                    // recognised action and trigger details give a precise
                                    // EventChange. Any other detail left over adds Unknown.
                                    var lastLevel = EventChange.None;
                                    if (detailsHash.Remove("Event Action Added")) lastLevel |= EventChange.ActionAdded;
                                    if (detailsHash.Remove("Event Action Removed")) lastLevel |= EventChange.ActionRemoved;
                                    if (detailsHash.Remove("Event Trigger Added")) lastLevel |= EventChange.TriggerAdded;
                                    if (detailsHash.Remove("Event Trigger Removed")) lastLevel |= EventChange.TriggerRemoved;
                                    if (detailsHash.Count == 0 && lastLevel != 0)
                                    {
                                        if (this.OnEventChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnEventChange, objectRef, lastLevel))
                                        {
                                            this.OnEventChange(objectRef, lastLevel);
                                        }
                                    }
                                    else
                                    {
                                        if (this.OnEventChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnEventChange, objectRef, EventChange.Unknown | lastLevel))
                                        {
                                            this.OnEventChange(objectRef, EventChange.Unknown | lastLevel);
                                        }
                                    }
                                    break;
                            }
                        }
                        else if (objectType == 2)
                        {
                            // group
                            switch (action)
                            {
                                case 0: break;
                                case 1:
                                    // Add
                                    if (this.OnGroupAddedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnGroupAdded, objectRef))
                                    {
                                        this.OnGroupAdded(objectRef);
                                    }
                                    break;
                                case 2:
                                    // Remove
                                    if (this.OnGroupDeletedOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnGroupDeleted, objectRef))
                                    {
                                        this.OnGroupDeleted(objectRef);
                                    }
                                    break;
                                case 3:
                                    // Change
                                    if (this.OnGroupChangeOverridden && !this.QueueBackgroundEvent((int)BackgroundEventsEnum.OnGroupChange, objectRef))
                                    {
                                        this.OnGroupChange(objectRef);
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
            catch (Exception)
                // Ignore all exceptions.  Otherwise it'll cause a Bad Plugin to appear in the log every time an exception occurs.  
                // Notable exceptions are thos involving invalid or null parameters.
            {
            }
        }

        protected BlockingCollection<Tuple<int, int, object, object>> BackgroundEventQueue;
        /// <summary>
        /// This is the single consumer thread that runs queued handlers in the order they were
        /// queued. A handler that blocks delays every later event.
        /// </summary>
        private void BackgroundEventsLoop(object data)
        {
            var token = (CancellationToken)data;
            bool onlyOneException = false;

            // Keep looping until we've been cancelled.
            while (!token.IsCancellationRequested || this.BackgroundEventQueue.Count > 0)
            {
                try
                {
                    // Items are tuples of (type id, device or event ref, value1, value2). Item3
                    // and Item4 are cast back below to the types that HSEvent put in them, so the
                    // producer and this switch must agree on each slot.
                    var task = this.BackgroundEventQueue.Take(token);

                    switch (task.Item1)
                    {
                        case (int)BackgroundEventsEnum.OnSetupChange:
                            this.OnSetupChange();
                            break;

                        case (int)BackgroundEventsEnum.OnDeviceAdded:
                            this.OnDeviceAdded(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnDeviceDeleted:
                            this.OnDeviceDeleted(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnDeviceModified:
                            this.OnDeviceModified(task.Item2, (DeviceChange)task.Item3);
                            break;

                        case (int)BackgroundEventsEnum.OnEventAdded:
                            this.OnEventAdded(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnEventDeleted:
                            this.OnEventDeleted(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnEventChange:
                            this.OnEventChange(task.Item2, (EventChange)task.Item3);
                            break;

                        case (int)BackgroundEventsEnum.OnGroupAdded:
                            this.OnGroupAdded(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnGroupDeleted:
                            this.OnGroupDeleted(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnGroupChange:
                            this.OnGroupChange(task.Item2);
                            break;

                        case (int)BackgroundEventsEnum.OnDeviceValueSet:
                            this.OnDeviceValueSet(task.Item2, (double)task.Item3, (double)task.Item4);
                            break;

                        case (int)BackgroundEventsEnum.OnDeviceValueChange:
                            this.OnDeviceValueChange(task.Item2, (double)task.Item3, (double)task.Item4);
                            break;

                        case (int)BackgroundEventsEnum.OnDeviceStringChange:
                            this.OnDeviceStringChange(task.Item2, (bool)task.Item3, (String)task.Item4);
                            break;

                        case (int)BackgroundEventsEnum.OnLog:
                            this.OnLog((String)task.Item3);
                            break;

                        case (int)BackgroundEventsEnum.OnTagsChanged:
                            this.OnTagsChanged(task.Item2, (ISet<string>)task.Item3);
                            break;

                        case (int)BackgroundEventsEnum.CheckTimers:
                            this.CheckTimers();
                            break;

                        // Any type id not in BackgroundEventsEnum, such as an ordinary positive id
                        // queued by a subclass, is routed to OnUserEvent.
                        default:
                            this.OnUserEvent(task.Item1, task.Item2, task.Item3, task.Item4);
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Queue closed. No need to process additional events.
                    break;
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested == false)
                    {
                        // Only the first failure is written to the exception log, while every
                        // failure still goes to the console. The 100 ms sleep keeps a handler that
                        // fails repeatedly from spinning the loop.
                        if (onlyOneException == false)
                        {
                            onlyOneException = true;
                            Utilities.WriteExceptionLog(this, ex, "BackgroundEventsLoop");
                        }
                        Console.WriteLine("BackgroundEventsLoop: " + ex.ToString());
                        Thread.Sleep(100);
                    }
                }
            }
        }


        /// <summary>
        /// Queues events sot hat they can be handled asynchronously in another thread.
        /// </summary>
        /// <param name="typeId"></param>
        /// <param name="deviceOrEventRef"></param>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        protected bool QueueBackgroundEvent(int typeId, int deviceOrEventRef = 0, object value1 = null, object value2 = null)
        {
            // Returning false when there is no queue (backgroundEvents was false) tells every
            // caller in HSEvent to run the handler inline on the HomeSeer callback thread instead.
            if (this.BackgroundEventQueue == null)
                return false;

            // The queue is bounded at 4096 items, so when it is full, Add blocks the calling
            // HomeSeer thread until the background loop takes an item.
            this.BackgroundEventQueue.Add(new Tuple<int, int, object, object>(typeId, deviceOrEventRef, value1, value2));
            return true;
        }


        #region Overrides


        /// <summary>
        /// Sets a device value in HomeSeer.
        /// </summary>
        /// <param name="deviceId">The device to set.</param>
        /// <param name="value">The value to set.</param>
        /// <param name="trigger">Indicates whether trigger events should be fired.</param>
        public override void SetDeviceValue(Int32 deviceId, Double value, Boolean trigger = true)
        {
            // The cache is updated before HomeSeer is called, so a VALUE_CHANGE raised during the
            // call compares against the value already stored.
            var deviceInfo = this.DeviceInfoCache?.GetDeviceInfo(deviceId);
            if (deviceInfo != null)
            {
                deviceInfo.CachedGetValue = value;
            }

            // If HS is null, only the cached value changes.
            this.HS?.SetDeviceValueByRef(deviceId, value, trigger);
        }

        /// <summary>
        /// Sets a devices string in HomeSeer.
        /// </summary>
        /// <param name="deviceRef">The ifc device to set.</param>
        /// <param name="st">The string pair to set.</param>
        /// <param name="reset">Indicates this is the first time we've updated this string.</param>
        public override void SetDeviceString(Int32 deviceRef, String st, Boolean reset)
        {
            var deviceInfo = this.DeviceInfoCache?.GetDeviceInfo(deviceRef);
            if (deviceInfo != null)
            {
                deviceInfo.CachedGetString = st;
            }

            this.HS?.SetDeviceString(deviceRef, st, reset);
        }

        #endregion Overrides

        #region Web Pages

        /// <summary>
        /// Receives web page request and either calles the saved TagConfigPage page handler or HSPI.GetPagePlugin.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="user"></param>
        /// <param name="userRights"></param>
        /// <param name="queryString"></param>
        /// <returns></returns>
        /// <remarks>
        /// Derived classes should override GetPagePlugin NOT this method.
        /// This handles routing the call to the editor calls.
        /// </remarks>
        public override string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            // Only the registered TagConfigPage name is intercepted. Every other page falls
            // through to the base handler.
            if (this.TagConfigPage != null && page == TagConfigPage.PageName)
            {
                return this.TagConfigPage.GetWebPage(user, userRights, queryString);
            }

            return base.GetPagePlugin(page, user, userRights, queryString);
        }

        /// <summary>
        /// Receives web page request and either calles the saved TagConfigPage page handler or HSPI.PostBackProc.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="data"></param>
        /// <param name="user"></param>
        /// <param name="userRights"></param>
        /// <returns></returns>
        /// <remarks>
        /// Derived classes should override PostBackProc NOT this method.
        /// This handles routing the call to the editor calls.
        /// </remarks>
        public override string PostBackProc(string page, string data, string user, int userRights)
        {
            try
            {
                if (this.TagConfigPage != null && page == TagConfigPage.PageName)
                {
                    return this.TagConfigPage.PostBackProc(data, user, userRights);
                }

                // Exceptions from either handler are logged, and an empty string is returned
                // instead.
                return base.PostBackProc(page, data, user, userRights);
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "PostBackProc");
            }

            return "";
        }

        /// <summary>
        /// If linktext is the empty string, set it to link.
        /// If page_title is the empty string, set it to linktext.
        /// Horizontal bars (underscore) in linktext are converted to spaces when link text is displayed.
        /// Horizontal bars (underscore) in page_title are converted to spaces when page_title is displayed.
        /// </summary>
        /// <param name="link">The web link for the page</param>
        /// <param name="linktext">The menu entry text</param>
        /// <param name="page_title">The title of the html page in the browser</param>
        /// <param name="registerConfigLink">Indicates that this page should be registered as a configuration page.</param>
        public void RegisterWebPage(String link, String linktext = "", String page_title = "", bool registerConfigLink = false)
        {
            try
            {
                // With a non-empty instance name, the link becomes "link:instance", for example
                // "Config:Upstairs". The default link text and page title are built from that
                // suffixed link.
                if (!string.IsNullOrWhiteSpace(InstanceFriendlyName()))
                {
                    link = link + ":" + InstanceFriendlyName();
                }

                if (linktext == "")
                {
                    linktext = link;
                }
                // Underscores become spaces only in the menu text. The link itself keeps them.
                linktext = linktext.Replace("_", " ");   // HA doesn't like underscores in plain text links

                if (page_title == "")
                {
                    page_title = linktext;
                }
                HomeSeerAPI.WebPageDesc wpd = new HomeSeerAPI.WebPageDesc
                {
                    plugInName = this.PluginName,
                    plugInInstance = InstanceFriendlyName(),
                    link = link,
                    linktext = linktext,
                    page_title = page_title,
                };
                Callback.RegisterLink(wpd);
                if (registerConfigLink)
                {
                    Callback.RegisterConfigLink(wpd);
                }
                // The page is registered under the same suffixed link that was registered as a
                // menu entry, so the two names match.
                HS.RegisterPage(link, this.PluginName, InstanceFriendlyName());
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "RegisterWebPage");
            }
        }

        /// <summary>
        /// Generates a unique HTML Id for the plugin.  Take a string and return a unique value.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected String HtmlId(String name)
        {
            StringBuilder sb = new StringBuilder();
            // For example, ShortName "MyPluginX" with name "save" gives "MyPluginX_save". The id
            // is unique only per plugin, not per instance.
            sb.Append(ShortName()).Append('_');
            sb.Append(name);
            return sb.ToString();
        }

        protected String PageNameWithConfigAttributes(String pageName, Int32 deviceRef)
        {
            StringBuilder sb = new StringBuilder();
            // For example, ("cfg", 12) gives
            // "cfg?ref=12&plugin=<Name>&instance=<instance>&action=pluginpost". The values are
            // appended without URL encoding.
            sb.Append(pageName).
               Append("?ref=").Append(deviceRef).
               Append("&plugin=").Append(this.Name).
               Append("&instance=").Append(InstanceFriendlyName()).
               Append("&action=pluginpost");

            return sb.ToString();
        }
        #endregion Web Page

        #region Web Page HTML API

        /// <summary>
        /// Constructs an HTML Form Button.
        /// </summary>
        /// <param name="pageName"></param>
        /// <param name="name">The value portion of the ID</param>
        /// <param name="label"></param>
        /// <param name="submitForm">Indicates if the form should be submitted.</param>
        /// <param name="imagePathNormal"></param>
        /// <param name="imagePathPressed"></param>
        /// <param name="toolTip"></param>
        /// <param name="enabled"></param>
        /// <param name="style">An additional style to apply to the element. These apply on top of standard attributes and could be overridden.</param>
        /// <param name="blockUi">Indicates if the parent html page attribute Web_UI_Util.mb_isBlocked should be set to true when the button is pressed.</param>
        /// <returns></returns>
        protected String FormButton(String pageName, String name, String label = "Submit", bool submitForm = true, String imagePathNormal = "", String imagePathPressed = "", String toolTip = "", bool enabled = true, String style = "", bool blockUi = false)
        {
            var button = new Scheduler.clsJQuery.jqButton(name, label, pageName, submitForm)
            {
                id = "o" + name,
                imagePathNormal = imagePathNormal,
                imagePathPressed = imagePathPressed == "" ? imagePathNormal : imagePathPressed,
                toolTip = toolTip,
                enabled = enabled,
                style = style,
            };
            if (blockUi) button.functionToCallOnClick = Web_UI_Util.JsFuncStr_BlockUi();
            // The newline after the closing tag is removed, so buttons placed in sequence render
            // inline without stray whitespace.
            return button.Build().Replace("</button>\r\n", "</button>").Trim();
        }

        #endregion

        /// <summary>
        /// Called each second or the StartTimer function.
        /// </summary>
        /// <param name="stateInfo"></param>
        public void OncePerSecond(object stateInfo)
        {
            var timerStarted = DateTime.UtcNow;

            // The wait is at most 500 ms. If the lock is still busy, this tick is skipped
            // entirely, and elapsedSeconds does not advance, so callbacks run on counted ticks
            // rather than on wall-clock seconds.
            if (Monitor.TryEnter(this.sequenceTimerLock, 500))
            {
                try
                {
                    // StopTimer may have disposed the timer while this tick waited for the lock.
                    // The null check keeps a late tick from running callbacks after the stop.
                    if (this.sequenceTimer == null)
                        return;
                    this.elapsedSeconds++;

                    foreach (var timerCallback in this.timerCallbacks)
                    {
                        if (timerCallback.Enabled == false)
                            continue;

                        // Frequency is clamped to at least 1, so this modulo never divides by
                        // zero. For example, with elapsedSeconds 10, callbacks with Frequency 1,
                        // 2, 5 and 10 fire, while one with Frequency 3 does not.
                        if ((this.elapsedSeconds % timerCallback.Frequency) == 0)
                        {
                            try
                            {
                                // An exception from one callback is swallowed so that the
                                // remaining callbacks still run and the lock is still released in
                                // finally.
                                timerCallback.TimerCallback(this);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
                finally
                {
                    // Compute next interval..
                    if (this.sequenceTimer != null)
                    {
                        var now = DateTime.UtcNow;
                        var elapsed = now - timerStarted;
                        // This realigns the next tick to a whole second. If the callbacks took 1.2
                        // s, the next tick is due at once (0 ms). Otherwise, with now.Millisecond
                        // at 300, it is due in 700 ms, and after that every 1000 ms.
                        var untilNextInterval = (elapsed.TotalSeconds >= 1) ? 0 : (1000 - now.Millisecond);
                        this.sequenceTimer.Change(untilNextInterval, 1000);
                    }
                    Monitor.Exit(this.sequenceTimerLock);
                }
            }
        }
    }
}
