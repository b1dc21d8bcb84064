// Stand-in for the Hspi plug-in base library (HspiBase2, PageBuilder), which no registry serves here.
// Written from how AlbeRix derives from and calls it.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using HomeSeerAPI;
using Scheduler;

namespace Hspi
{
    /// <summary>
    /// The base of a plug-in: holds the host's interfaces and answers the host's calls with empty
    /// defaults that a plug-in overrides.
    /// </summary>
    public abstract class HspiBase2 : IPlugInAPI
    {
        public IHSApplication HS { get; private set; }
        public IAppCallbackAPI Callback { get; private set; }
        public bool Shutdown { get; private set; }

        public string Name => this.GetName();

        protected abstract string GetName();

        public virtual string InstanceFriendlyName()
        {
            return "";
        }

        /// <summary>How a host hands the plug-in its application and callback interfaces.</summary>
        public void Connect(IHSApplication hs, IAppCallbackAPI callback)
        {
            this.HS = hs;
            this.Callback = callback;
            this.Shutdown = false;
        }

        public virtual string InitIO(string port)
        {
            return "";
        }

        public virtual void ShutdownIO()
        {
            this.Shutdown = true;
        }

        public virtual void HSEvent(HomeSeerAPI.Enums.HSEvent eventType, object[] parameters)
        {
        }

        public virtual IPlugInAPI.strInterfaceStatus InterfaceStatus()
        {
            return new IPlugInAPI.strInterfaceStatus { intStatus = IPlugInAPI.enumInterfaceStatus.OK, sStatus = "" };
        }

        public virtual void SetDeviceValue(int deviceId, double value, bool trigger = true)
        {
            this.HS?.SetDeviceValueByRef(deviceId, value, trigger);
        }

        public virtual void SetDeviceString(int deviceRef, string st, bool reset)
        {
            this.HS?.SetDeviceString(deviceRef, st, reset);
        }

        public virtual string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            return "";
        }

        public virtual string PostBackProc(string page, string data, string user, int userRights)
        {
            return "";
        }

        /// <summary>
        /// Calls the plug-in's public method named procName with parms; parameters left out take their
        /// defaults. Null when no such method exists.
        /// </summary>
        public object PluginFunction(string procName, object[] parms)
        {
            parms = parms ?? new object[0];
            MethodInfo method = this.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == procName && m.GetParameters().Length >= parms.Length);
            if (method == null)
                return null;
            object[] args = method.GetParameters().Select((p, i) => i < parms.Length ? parms[i] : p.DefaultValue).ToArray();
            return method.Invoke(this, args);
        }
    }

    /// <summary>A page builder with form helpers.</summary>
    public class PageBuilder : PageBuilderAndMenu.clsPageBuilder
    {
        public PageBuilder(string pageName) : base(pageName)
        {
        }

        protected string FormButton(string name, string label, bool submitForm, string imagePathNormal, string imagePathPressed,
            string toolTip, bool enabled)
        {
            return new clsJQuery.jqButton(name, label, this.PageName, submitForm)
            {
                imagePathNormal = imagePathNormal,
                imagePathPressed = imagePathPressed,
                toolTip = toolTip,
                enabled = enabled
            }.Build();
        }

        /// <summary>
        /// A select of options (text to value). The option whose value is selectedValue, or else the one at
        /// index selected, is selected; addBlankRow puts blankRowText first with an empty value.
        /// </summary>
        protected string FormDropDown(string name, NameValueCollection options, int selected, int width, bool submitForm,
            bool addBlankRow, bool sort, string toolTip, bool enabled, string blankRowText, string selectedValue)
        {
            var texts = options.AllKeys.ToList();
            if (sort)
                texts.Sort(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder("<select");
            sb.Append(clsJQuery.Attr("name", name)).Append(clsJQuery.Attr("title", toolTip)).Append(clsJQuery.Attr("style", "width:" + width + "px"));
            sb.Append(enabled ? ">" : " disabled>");
            if (addBlankRow)
                sb.Append("<option value=''>").Append(WebUtility.HtmlEncode(blankRowText)).Append("</option>");
            for (int i = 0; i < texts.Count; i++)
            {
                string value = options[texts[i]];
                bool isSelected = string.IsNullOrEmpty(selectedValue) ? i == selected : value == selectedValue;
                sb.Append("<option").Append(clsJQuery.Attr("value", value)).Append(isSelected ? " selected>" : ">")
                  .Append(WebUtility.HtmlEncode(texts[i])).Append("</option>");
            }
            return sb.Append("</select>").ToString();
        }

        protected string FormLabel(string name, string text, bool visible)
        {
            return "<span" + clsJQuery.Attr("id", name) + (visible ? "" : " style='display:none'") + ">" + WebUtility.HtmlEncode(text) + "</span>";
        }
    }
}
