// Stand-in for the HomeSeer HS3 SDK surface (namespace HomeSeerAPI) that AlbeRix calls. The real SDK
// is not served by any registry here; these types hold only the members AlbeRix and the host stand-in use.
using System;
using System.Collections.Generic;
using System.Linq;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.VSVGPairs;

namespace HomeSeerAPI
{
    /// <summary>HomeSeer's application interface, as a plug-in sees it.</summary>
    public interface IHSApplication
    {
        bool AppStarting(bool wait);
        bool ShuttingDown { get; }
        int DeviceCount { get; }
        object GetDeviceByRef(int deviceRef);
        bool DeviceExistsRef(int deviceRef);
        object GetDeviceEnumerator();
        double DeviceValueEx(int deviceRef);
        string DeviceString(int deviceRef);
        void SetDeviceValueByRef(int deviceRef, double value, bool trigger);
        void SetDeviceString(int deviceRef, string text, bool reset);
        CAPIControl[] CAPIGetControlEx(int deviceRef, bool singleRangeEntry);
        VSPair[] DeviceVSP_GetAllStatus(int deviceRef);
        string DeviceVSP_GetStatus(int deviceRef, double value, ePairStatusControl pairType);
        int DeviceVSP_CountControl(int deviceRef);
        int DeviceVSP_CountStatus(int deviceRef);
        bool DeviceVSP_AddPair(int deviceRef, VSPair pair);
        void DeviceVSP_ClearAll(int deviceRef, bool trueConfirm);
        int DeviceVGP_Count(int deviceRef);
        VGPair DeviceVGP_Get(int deviceRef, double value);
        string DeviceVGP_GetGraphic(int deviceRef, double value);
        void SaveEventsDevices();
        string GetINISetting(string section, string key, string defaultValue, string fileName);
        void SaveINISetting(string section, string key, string value, string fileName);
        void ClearINISection(string section, string fileName);
        string[] GetINISectionEx(string section, string fileName);
        string CreateVar(string name);
        string SaveVar(string name, object value);
        void WriteLog(string type, string message);
        string[] GetPluginsList();
        object PluginFunction(string plugin, string instance, string procName, object[] parms);
        string RegisterPage(string link, string plugin, string instance);
        string GetPageHeader(string pageName, string title, string extraMeta, string headerExtra, bool hideLinks,
            bool noHeader, bool showLogo, bool noLinks, bool hideMenu);
        string GetPageFooter(bool hideLinks);
    }

    /// <summary>HomeSeer's callback interface: event registration and links.</summary>
    public interface IAppCallbackAPI
    {
        void RegisterEventCB(Enums.HSEvent eventType, string plugin, string instance);
        void RegisterLink(WebPageDesc link);
        void RegisterConfigLink(WebPageDesc link);
        void UnRegisterAllLinks(string plugin);
    }

    /// <summary>What HomeSeer calls on a plug-in.</summary>
    public interface IPlugInAPI
    {
        string Name { get; }
        string InstanceFriendlyName();
        string InitIO(string port);
        void ShutdownIO();
        void HSEvent(Enums.HSEvent eventType, object[] parameters);
        strInterfaceStatus InterfaceStatus();
        string GetPagePlugin(string page, string user, int userRights, string queryString);
        string PostBackProc(string page, string data, string user, int userRights);
        object PluginFunction(string procName, object[] parms);

        public enum enumInterfaceStatus
        {
            OK = 0,
            INFO = 1,
            WARNING = 2
        }

        public class strInterfaceStatus
        {
            public enumInterfaceStatus intStatus;
            public string sStatus;
        }

        public struct strTrigActInfo
        {
            public int evRef;
            public int UID;
        }
    }

    /// <summary>Which part of a device's pairs a pair belongs to; bit flags, Both is Status | Control.</summary>
    [Flags]
    public enum ePairStatusControl
    {
        Status = 1,
        Control = 2,
        Both = 3
    }

    public class Pair
    {
        public string Name { get; set; }
    }

    public class WebPageDesc
    {
        public string plugInName;
        public string plugInInstance;
        public string link;
        public string linktext;
        public string page_title;
    }

    /// <summary>
    /// A handle on another plug-in: connected while the host lists it, and its functions are called
    /// through the host.
    /// </summary>
    public class PluginAccess
    {
        private readonly IHSApplication hs;
        private readonly string pluginName;
        private readonly string instance;

        public PluginAccess(ref IHSApplication hs, string pluginName, string instance)
        {
            this.hs = hs;
            this.pluginName = pluginName;
            this.instance = instance ?? "";
        }

        public bool Connected
        {
            get { return this.hs != null && this.hs.GetPluginsList().Contains(this.pluginName + ":" + this.instance, StringComparer.OrdinalIgnoreCase); }
        }

        public object PluginFunction(string procName, object[] parms)
        {
            return this.hs.PluginFunction(this.pluginName, this.instance, procName, parms);
        }
    }
}

namespace HomeSeerAPI.Enums
{
    /// <summary>Event types; distinct bits, so a plug-in can OR the ones it wants.</summary>
    [Flags]
    public enum HSEvent
    {
        LOG = 0x1,
        STRING_CHANGE = 0x2,
        VALUE_SET = 0x4,
        VALUE_CHANGE = 0x8,
        CONFIG_CHANGE = 0x10,
        SETUP_CHANGE = 0x20
    }

    public enum eRelationship
    {
        Not_Set = 0,
        Indeterminate = 1,
        Parent_Root = 2,
        Standalone = 3,
        Child = 4
    }

    /// <summary>Miscellaneous device flags.</summary>
    [Flags]
    public enum dvMISC : uint
    {
        NO_LOG = 0x1,
        HIDDEN = 0x2,
        SHOW_VALUES = 0x4
    }
}

namespace HomeSeerAPI.DeviceTypeInfo_m
{
    [Serializable]
    public class DeviceTypeInfo
    {
        public int Device_Type;
        public int Device_API;
        public int Device_SubType;
        public string Device_Type_Description;
        public string Device_API_Description;
        public string Device_SubType_Description;
    }
}

namespace HomeSeerAPI.CAPI
{
    /// <summary>One control a device offers; a single range entry stands for every value of its Range.</summary>
    [Serializable]
    public class CAPIControl
    {
        public string Label;
        public double ControlValue;
        public bool SingleRangeEntry;
        public ValueRange Range;
    }

    [Serializable]
    public class ValueRange
    {
        public double RangeStart;
        public double RangeEnd;
        public double RangeStatusValueOffset;
        public string RangeStatusPrefix = "";
        public string RangeStatusSuffix = "";

        public string Text(double value)
        {
            return this.RangeStatusPrefix + value + this.RangeStatusSuffix;
        }
    }
}

namespace HomeSeerAPI.VSVGPairs
{
    public enum VSVGPairType
    {
        SingleValue = 0,
        Range = 1
    }

    [Serializable]
    public class RenderLocation
    {
        public int Row;
        public int Column;
    }

    /// <summary>A value/status pair: a single value with its text, or a range whose text shows the value.</summary>
    [Serializable]
    public class VSPair
    {
        public VSPair(ePairStatusControl controlStatus)
        {
            this.ControlStatus = controlStatus;
        }

        private double value;
        private double rangeStart;
        private double rangeEnd;

        public ePairStatusControl ControlStatus;
        public VSVGPairType PairType;
        public string Status = "";
        public string RangeStatusPrefix = "";
        public string RangeStatusSuffix = "";

        /// <summary>A range's value is its start; a single value is the range from itself to itself.</summary>
        public double Value
        {
            get { return this.PairType == VSVGPairType.SingleValue ? this.value : this.rangeStart; }
            set { this.value = value; }
        }

        public double RangeStart
        {
            get { return this.PairType == VSVGPairType.SingleValue ? this.value : this.rangeStart; }
            set { this.rangeStart = value; }
        }

        public double RangeEnd
        {
            get { return this.PairType == VSVGPairType.SingleValue ? this.value : this.rangeEnd; }
            set { this.rangeEnd = value; }
        }

        public bool HasScale;
        public bool HasAdditionalData;
        public RenderLocation Render_Location = new RenderLocation();

        public bool Covers(double value)
        {
            return this.PairType == VSVGPairType.SingleValue ? Math.Abs(this.Value - value) < double.Epsilon : value >= this.RangeStart && value <= this.RangeEnd;
        }

        /// <summary>
        /// The status text for value: a single value's Status, or a range's prefix, value and suffix. With
        /// HasScale the scale text follows; with HasAdditionalData, {0}, {1}... take the additional data.
        /// </summary>
        public string GetPairString(double value, string scaleText, string[] additionalData)
        {
            string text = this.PairType == VSVGPairType.SingleValue ? this.Status : this.RangeStatusPrefix + value + this.RangeStatusSuffix;
            if (this.HasScale)
                text += scaleText;
            if (this.HasAdditionalData && additionalData != null)
                text = string.Format(text, additionalData);
            return text;
        }
    }

    /// <summary>A value/graphic pair: the image shown for a value or a range of values.</summary>
    [Serializable]
    public class VGPair
    {
        public VSVGPairType PairType;
        public double Value;
        public double RangeStart;
        public double RangeEnd;
        public string Graphic;

        public bool Covers(double value)
        {
            return this.PairType == VSVGPairType.SingleValue ? Math.Abs(this.Value - value) < double.Epsilon : value >= this.RangeStart && value <= this.RangeEnd;
        }
    }
}
