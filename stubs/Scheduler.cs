// Stand-in for HomeSeer's page builder, jQuery widgets and device classes (namespaces Scheduler and
// Scheduler.Classes), written from how AlbeRix calls them. Widgets build plain HTML carrying their
// names, values and enabled state; no scripts are served.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using HomeSeerAPI;
using HomeSeerAPI.DeviceTypeInfo_m;
using HomeSeerAPI.Enums;

namespace Scheduler
{
    public class PageBuilderAndMenu
    {
        /// <summary>A list of name/value pairs that accepts repeated names.</summary>
        public class CommandList : List<KeyValuePair<string, string>>
        {
            public void Add(string name, string value)
            {
                this.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        /// <summary>Builds a page from a header and body parts, and queues the answers to a post.</summary>
        public class clsPageBuilder
        {
            private readonly StringBuilder header = new StringBuilder();
            private readonly StringBuilder body = new StringBuilder();

            public clsPageBuilder(string pageName)
            {
                this.PageName = pageName;
            }

            public string PageName { get; set; }
            public bool UsesJqAll { get; set; }
            public bool UsesjqTimeSpanPicker { get; set; }
            public bool UsesjqCheckBox { get; set; }
            public bool UsesjqBlockUI { get; set; }
            public bool suppressDefaultFooter { get; set; }
            public CommandList pageCommands { get; } = new CommandList();
            public CommandList divToUpdate { get; } = new CommandList();

            public void reset()
            {
                this.header.Clear();
                this.body.Clear();
            }

            public void AddHeader(string html)
            {
                this.header.Append(html);
            }

            public void AddBody(string html)
            {
                this.body.Append(html);
            }

            public string BuildPage()
            {
                return this.header.ToString() + this.body + (this.suppressDefaultFooter ? "" : "</body></html>");
            }

            /// <summary>
            /// The answer to a post: one line per queued div update ("div|id|html") and page command
            /// ("cmd|name|value"), in the order queued. Both queues are cleared.
            /// </summary>
            public string postBackProc(string page, string data, string user, int userRights)
            {
                var sb = new StringBuilder();
                foreach (var div in this.divToUpdate)
                    sb.Append("div|").Append(div.Key).Append('|').Append(div.Value).Append('\n');
                foreach (var command in this.pageCommands)
                    sb.Append("cmd|").Append(command.Key).Append('|').Append(command.Value).Append('\n');
                this.divToUpdate.Clear();
                this.pageCommands.Clear();
                return sb.ToString();
            }

            public static string FormStart(string name, string id, string method, string extra = "")
            {
                return "<form name='" + name + "' id='" + id + "' method='" + method + "' " + extra + ">";
            }

            public static string FormEnd()
            {
                return "</form>";
            }

            public static string DivStart(string id, string attributes)
            {
                return "<div id='" + id + "' " + attributes + ">";
            }

            public static string DivEnd()
            {
                return "</div>";
            }
        }
    }

    public class clsJQuery
    {
        internal static string Attr(string name, object value)
        {
            return " " + name + "='" + WebUtility.HtmlEncode(Convert.ToString(value)) + "'";
        }

        /// <summary>
        /// This stub ignores width, height, autoOpen, position, formName, draggable and useBlockUI,
        /// and emits only a div whose attributes carry the id, title, page, button text and modal
        /// flag; HomeSeer's AddDialog passes such options on to the jQuery UI dialog it builds.
        /// </summary>
        public static string AddDialog(string id, string content, int width, bool autoOpen, string pageName, string formName,
            string title, string buttonText, int height, int position, bool modal, bool draggable, bool useBlockUI)
        {
            return "<div class='dialog'" + Attr("id", id) + Attr("title", title) + Attr("data-page", pageName) + Attr("data-ok", buttonText) +
                   Attr("data-modal", modal) + ">" + content + "</div>";
        }

        public class jqButton
        {
            public string id;
            public string imagePathNormal = "";
            public string imagePathPressed = "";
            public string toolTip = "";
            public bool enabled = true;
            public string style = "";
            public string functionToCallOnClick = "";
            private readonly string name;
            private readonly string label;
            private readonly string page;
            private readonly bool submitForm;

            public jqButton(string name, string label, string page, bool submitForm)
            {
                this.name = name;
                this.id = name;
                this.label = label;
                this.page = page;
                this.submitForm = submitForm;
            }

            public string Build()
            {
                return "<button" + Attr("id", this.id) + Attr("name", this.name) + Attr("value", "submit") + Attr("data-page", this.page) +
                       Attr("type", this.submitForm ? "submit" : "button") + Attr("title", this.toolTip) + Attr("style", this.style) +
                       Attr("data-image", this.imagePathNormal) + Attr("data-image-pressed", this.imagePathPressed) +
                       Attr("onclick", this.functionToCallOnClick) + (this.enabled ? "" : " disabled") + ">" +
                       WebUtility.HtmlEncode(this.label) + "</button>\r\n";
            }
        }

        public class jqTextBox
        {
            public string promptText = "";
            public string toolTip = "";
            public bool enabled = true;
            public int width;
            private readonly string name;
            private readonly string type;
            private readonly string value;
            private readonly string page;
            private readonly int size;

            public jqTextBox(string name, string type, string value, string page, int size, bool submitForm)
            {
                this.name = name;
                this.type = type;
                this.value = value;
                this.page = page;
                this.size = size;
            }

            public string Build()
            {
                return "<input" + Attr("name", this.name) + Attr("type", this.type) + Attr("value", this.value) + Attr("size", this.size) +
                       Attr("placeholder", this.promptText) + Attr("title", this.toolTip) + Attr("data-page", this.page) +
                       (this.enabled ? "" : " disabled") + ">";
            }
        }

        public class jqCheckBox
        {
            public string toolTip = "";
            public bool @checked;
            public bool enabled = true;
            private readonly string name;
            private readonly string label;
            private readonly string page;

            public jqCheckBox(string name, string label, string page)
            {
                this.name = name;
                this.label = label;
                this.page = page;
            }

            public string Build()
            {
                return "<input type='checkbox'" + Attr("name", this.name) + Attr("title", this.toolTip) + Attr("data-page", this.page) +
                       (this.@checked ? " checked" : "") + (this.enabled ? "" : " disabled") + ">" + WebUtility.HtmlEncode(this.label);
            }
        }

        public class jqTimeSpanPicker
        {
            public bool showDays = true;
            public bool showSeconds = true;
            public TimeSpan defaultTimeSpan;
            private readonly string name;
            private readonly string label;
            private readonly string page;

            public jqTimeSpanPicker(string name, string label, string page, bool submitForm)
            {
                this.name = name;
                this.label = label;
                this.page = page;
            }

            public string Build()
            {
                string value = (this.showDays ? this.defaultTimeSpan.Days + ":" : "") + this.defaultTimeSpan.Hours + ":" + this.defaultTimeSpan.Minutes +
                               (this.showSeconds ? ":" + this.defaultTimeSpan.Seconds : "");
                return WebUtility.HtmlEncode(this.label) + "<input type='text'" + Attr("name", this.name) + Attr("value", value) + Attr("data-page", this.page) + ">";
            }
        }

        /// <summary>A tab that slides open to show its content.</summary>
        public class jqSlidingTab
        {
            public class TabName
            {
                public string Selected = "";
                public string Unselected = "";
            }

            public class Tab
            {
                public string name;
                public TabName tabName = new TabName();
                internal readonly StringBuilder content = new StringBuilder();

                public void AddContent(string html)
                {
                    this.content.Append(html);
                }
            }

            public string toolTip = "";
            public bool initiallyOpen;
            public Tab tab = new Tab();
            private readonly string page;

            public jqSlidingTab(string name, string page)
            {
                this.tab.name = name;
                this.page = page;
            }

            public string Build()
            {
                return "<div class='slidingtab'" + Attr("id", this.tab.name) + Attr("title", this.toolTip) + Attr("data-page", this.page) +
                       Attr("data-open", this.initiallyOpen) + "><div class='closed'>" + this.tab.tabName.Unselected + "</div><div class='open'>" +
                       this.tab.tabName.Selected + "</div><div class='tabcontent'>" + this.tab.content + "</div></div>";
            }
        }
    }
}

namespace Scheduler.Classes
{
    /// <summary>
    /// A HomeSeer device. The get_X getters take the HomeSeer application, which may be null: the
    /// values live on the object, set by the host stand-in or by tests through the properties.
    /// </summary>
    public class DeviceClass
    {
        public int Ref { get; set; }
        public string Name { get; set; } = "";
        public string Location { get; set; } = "";
        public string Location2 { get; set; } = "";
        public string Interface { get; set; } = "";
        public string Address { get; set; } = "";
        public string DeviceTypeString { get; set; } = "";
        public DeviceTypeInfo DeviceType { get; set; } = new DeviceTypeInfo();
        public bool CanDim { get; set; }
        public dvMISC Misc { get; set; }
        public eRelationship Relationship { get; set; } = eRelationship.Standalone;
        public int[] AssociatedDevices { get; set; } = new int[0];
        public string UserNote { get; set; } = "";
        public string ScaleText { get; set; } = "";
        public string[] AdditionalDisplayData { get; set; } = new string[0];
        public DateTime LastChange { get; set; } = DateTime.Now;

        public int get_Ref(IHSApplication hs) { return this.Ref; }
        public string get_Name(IHSApplication hs) { return this.Name; }
        public string get_Location(IHSApplication hs) { return this.Location; }
        public string get_Location2(IHSApplication hs) { return this.Location2; }
        public string get_Interface(IHSApplication hs) { return this.Interface; }
        public string get_Address(IHSApplication hs) { return this.Address; }
        public string get_Device_Type_String(IHSApplication hs) { return this.DeviceTypeString; }
        public DeviceTypeInfo get_DeviceType_Get(IHSApplication hs) { return this.DeviceType; }
        public bool get_Can_Dim(IHSApplication hs) { return this.CanDim; }
        public eRelationship get_Relationship(IHSApplication hs) { return this.Relationship; }
        public int[] get_AssociatedDevices(IHSApplication hs) { return this.AssociatedDevices; }
        public string get_UserNote(IHSApplication hs) { return this.UserNote; }
        public string get_ScaleText(IHSApplication hs) { return this.ScaleText; }
        public string[] get_AdditionalDisplayData(IHSApplication hs) { return this.AdditionalDisplayData; }
        public DateTime get_Last_Change(IHSApplication hs) { return this.LastChange; }

        public bool MISC_Check(IHSApplication hs, dvMISC flag)
        {
            return (this.Misc & flag) != 0;
        }
    }

    /// <summary>Walks a snapshot of the host's devices; Finished once the last one was returned.</summary>
    public class clsDeviceEnumeration
    {
        private readonly IList<DeviceClass> devices;
        private int next;

        public clsDeviceEnumeration(IList<DeviceClass> devices)
        {
            this.devices = devices;
        }

        public bool Finished
        {
            get { return this.next >= this.devices.Count; }
        }

        public DeviceClass GetNext()
        {
            return this.Finished ? null : this.devices[this.next++];
        }
    }
}
