/*
 * Renders and handles a web page for editing tags and the rules that assign devices to them. Edits
 * go to private copies: GetWebPage deep-clones the plugin's rules and copies its device info cache
 * into editorRules and editorDeviceInfoCache. PostBackProc changes only those copies until a Save
 * request writes them back to the plugin and persists them, while Revert drops them so the next
 * page build copies again. Each form control is named by BuildElementName as element, rule-set
 * number, rule number and tag, and PostBackProc uses ProcessElements with GetRuleValue to route
 * each posted key by prefix back to the rule it names. Whole pages and single tag rows are kept in
 * a shared HTML cache keyed by the inputs that shape them together with the editor cache's change
 * count. Small edits redraw only the affected rule editor div, while larger ones ask the browser
 * for a full refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using Hspi;
using Scheduler;
using static Scheduler.clsJQuery;

namespace AlbeRix
{
    /// <summary>
    /// The editor fields persist between GetWebPage and PostBackProc calls on the same instance, so
    /// posted edits accumulate until a Save or Revert request.
    /// </summary>
    public class TagConfigPage : PageBuilder
    {
        /// <summary>
        /// Lifespan in seconds handed to pageCache for the HTML it holds.
        /// </summary>
        private const long PAGE_CACHE_LIFESPAN_SECONDS = 60;

        /// <summary>
        /// Handler called by ProcessElements for each posted key with a matching prefix. It
        /// receives the raw key, the trimmed value, the tag and zero-based indices parsed from the
        /// key, and the rule-set list, rule list and rule those indices resolve to in editorRules;
        /// each of the last three is null when the tag has no rules or an index is out of range.
        /// Returning false stops ProcessElements from handling further keys with that prefix; true
        /// moves on to the next key.
        /// </summary>
        private delegate bool PostBackDelegate(string formKey, string formValue, string tag,
            int ruleSetIndex, int ruleIndex, IList<IList<TagRule>> rulesList, IList<TagRule> ruleList, TagRule rule);

        /// <summary>
        /// Display text to enum name pairs for the Match Type dropdown; static and built once,
        /// since none of its entries depends on the device cache.
        /// </summary>
        private static readonly NameValueCollection matchTypes = BuildMatchTypes();

        /// <summary>
        /// Display text to enum name pairs for the Match Location dropdown, built per instance
        /// because several labels come from the device cache's Location1 and Location2 labels.
        /// </summary>
        private readonly NameValueCollection matchLocations;

        /// <summary>
        /// When false, no virtual device toggle is drawn and every row is treated as having no
        /// virtual device.
        /// </summary>
        private readonly bool allowVirtualDevices;

        /// <summary>
        /// When not empty, every occurrence of PrefixAndTag in the finished page and in each div
        /// update is replaced by this text.
        /// </summary>
        private readonly string groupDescription;

        private readonly AlbeRixPluginBase plugin;

        /// <summary>
        /// Plugin tag prefix followed by "Tag"; used in button and prompt texts and as the text
        /// swapped for groupDescription.
        /// </summary>
        private readonly string PrefixAndTag;

        /// <summary>
        /// Editable copy of the plugin's device info cache, with tags applied from editorRules
        /// rather than from the saved rules. Null until the first GetWebPage and again after
        /// Revert.
        /// </summary>
        private DeviceInfoCache editorDeviceInfoCache;

        // The plugin's change count when the editor copy was last taken from it.
        private long editorSourceChangeCount;

        /// <summary>
        /// Deep clone of plugin.Rules that all postbacks edit; its Modified flag enables the Revert
        /// and Save buttons. Null until the first GetWebPage and again after Revert.
        /// </summary>
        private TagRules editorRules;

        /// <summary>
        /// Open state of each sliding tab, keyed by its SlideRules or SlideDevices element name. It
        /// is part of both the page key and each row key, so opening a tab leads to different
        /// cached HTML.
        /// </summary>
        private Dictionary<string, bool> editorTagsOpen;

        /// <summary>
        /// Static, so shared by all instances. Entries are stored together with a change index,
        /// which callers take from editorDeviceInfoCache.ChangeCount, so a lookup is made against
        /// the count current when the HTML was built.
        /// </summary>
        private static readonly ObjectCache<string> pageCache = new ObjectCache<string>(128, PAGE_CACHE_LIFESPAN_SECONDS);

        /// <summary>
        /// The plugin's short name plus "Config" serves both as the base page name and as PageName,
        /// which also appears in every cache key and every jQuery control. The editor copies start
        /// null so that GetWebPage creates them on first use.
        /// </summary>
        public TagConfigPage(AlbeRixPluginBase plugin, string groupDescription = null, bool allowVirtualDevices = false)
            : base(plugin.ShortName() + "Config")
        {
            this.plugin = plugin;
            this.groupDescription = groupDescription;
            this.allowVirtualDevices = allowVirtualDevices;

            PageName = plugin.ShortName() + "Config";

            editorDeviceInfoCache = null;
            editorRules = null;

            // Location labels are read once here, so a later change to them in the plugin's cache
            // is not reflected by this instance.
            matchLocations = BuildMatchLocations(plugin.DeviceInfoCache);
            PrefixAndTag = plugin.TagPrefix + "Tag";
        }

        /// <summary>
        /// Each entry maps the text shown in the dropdown to the TagRuleMatchLocation name stored
        /// as its value. PostBackProc turns the posted value back into the enum with Enum.TryParse,
        /// so the values must stay exact enum names.
        /// </summary>
        private static NameValueCollection BuildMatchLocations(DeviceInfoCache deviceInfoCache)
        {
            return new NameValueCollection
            {
                {
                    "Full Name",
                    TagRuleMatchLocation.FullName.ToString()
                },
                {
                    "Name",
                    TagRuleMatchLocation.Name.ToString()
                },
                {
                    deviceInfoCache.Location1Label,
                    TagRuleMatchLocation.Location1.ToString()
                },
                {
                    deviceInfoCache.Location2Label,
                    TagRuleMatchLocation.Location2.ToString()
                },
                {
                    "Interface Name",
                    TagRuleMatchLocation.InterfaceName.ToString()
                },
                {
                    "Device Type",
                    TagRuleMatchLocation.DeviceType.ToString()
                },
                {
                    "In Another Tag",
                    TagRuleMatchLocation.OtherTags.ToString()
                },
                {
                    "In Another Tag by Notes",
                    TagRuleMatchLocation.OtherTagsByNotes.ToString()
                },
                {
                    "In Another Tag by Rules",
                    TagRuleMatchLocation.OtherTagsByRules.ToString()
                },
                {
                    "Parent Full Name",
                    TagRuleMatchLocation.ParentFullName.ToString()
                },
                {
                    "Parent Name",
                    TagRuleMatchLocation.ParentName.ToString()
                },
                {
                    "Parent " + deviceInfoCache.Location1Label,
                    TagRuleMatchLocation.ParentLocation1.ToString()
                },
                {
                    "Parent " + deviceInfoCache.Location2Label,
                    TagRuleMatchLocation.ParentLocation2.ToString()
                },
                {
                    "Parent Interface Name",
                    TagRuleMatchLocation.ParentInterfaceName.ToString()
                },
                {
                    "Parent Device Type",
                    TagRuleMatchLocation.ParentDeviceType.ToString()
                },
                {
                    "Parent In Another Tag",
                    TagRuleMatchLocation.ParentOtherTags.ToString()
                },
                {
                    "Parent In Another Tag by Notes",
                    TagRuleMatchLocation.ParentOtherTagsByNotes.ToString()
                },
                {
                    "Parent In Another Tag by Rules",
                    TagRuleMatchLocation.ParentOtherTagsByRules.ToString()
                },
                {
                    "Child Full Name",
                    TagRuleMatchLocation.ChildFullName.ToString()
                },
                {
                    "Child Name",
                    TagRuleMatchLocation.ChildName.ToString()
                },
                {
                    "Child " + deviceInfoCache.Location1Label,
                    TagRuleMatchLocation.ChildLocation1.ToString()
                },
                {
                    "Child " + deviceInfoCache.Location2Label,
                    TagRuleMatchLocation.ChildLocation2.ToString()
                },
                {
                    "Child Interface Name",
                    TagRuleMatchLocation.ChildInterfaceName.ToString()
                },
                {
                    "Child Device Type",
                    TagRuleMatchLocation.ChildDeviceType.ToString()
                },
                {
                    "Child In Another Tag",
                    TagRuleMatchLocation.ChildOtherTags.ToString()
                },
                {
                    "Child In Another Tag by Notes",
                    TagRuleMatchLocation.ChildOtherTagsByNotes.ToString()
                },
                {
                    "Child In Another Tag by Rules",
                    TagRuleMatchLocation.ChildOtherTagsByRules.ToString()
                },
                {
                    "Sibling Full Name",
                    TagRuleMatchLocation.SiblingFullName.ToString()
                },
                {
                    "Sibling Name",
                    TagRuleMatchLocation.SiblingName.ToString()
                },
                {
                    "Sibling " + deviceInfoCache.Location1Label,
                    TagRuleMatchLocation.SiblingLocation1.ToString()
                },
                {
                    "Sibling " + deviceInfoCache.Location2Label,
                    TagRuleMatchLocation.SiblingLocation2.ToString()
                },
                {
                    "Sibling Interface Name",
                    TagRuleMatchLocation.SiblingInterfaceName.ToString()
                },
                {
                    "Sibling Device Type",
                    TagRuleMatchLocation.SiblingDeviceType.ToString()
                },
                {
                    "Sibling In Another Tag",
                    TagRuleMatchLocation.SiblingOtherTags.ToString()
                },
                {
                    "Sibling In Another Tag by Notes",
                    TagRuleMatchLocation.SiblingOtherTagsByNotes.ToString()
                },
                {
                    "Sibling In Another Tag by Rules",
                    TagRuleMatchLocation.SiblingOtherTagsByRules.ToString()
                }
            };
        }

        /// <summary>
        /// Same layout as BuildMatchLocations: shown text first, then the enum name that the
        /// MatchType handler parses back from the posted value.
        /// </summary>
        private static NameValueCollection BuildMatchTypes()
        {
            return new NameValueCollection
            {
                {
                    "Exact",
                    TagRuleMatchType.Exact.ToString()
                },
                {
                    "Contains",
                    TagRuleMatchType.Contains.ToString()
                },
                {
                    "Starts With",
                    TagRuleMatchType.StartsWith.ToString()
                },
                {
                    "Ends With",
                    TagRuleMatchType.EndsWith.ToString()
                },
                {
                    "Wildcard",
                    TagRuleMatchType.Wildcard.ToString()
                }
            };
        }

        /// <summary>
        /// Stores the page under the key from BuildCacheKey and returns what pageCache.Put returns,
        /// which GetWebPage hands straight to its caller.
        /// </summary>
        private string PutPageInCache(string user, int userRights, string queryString,
            Dictionary<string, bool> tabsOpen, long changeIndex, string page)
        {
            string key = BuildCacheKey(user, userRights, queryString, tabsOpen);

            return pageCache.Put(key, changeIndex, page);
        }

        /// <summary>
        /// Returns true with the cached HTML in page when an entry exists for this key and change
        /// index; otherwise the caller has to rebuild the page.
        /// </summary>
        private bool GetPageFromCache(string user, int userRights, string queryString,
            Dictionary<string, bool> tabsOpen, long changeIndex, out string page)
        {
            string key = BuildCacheKey(user, userRights, queryString, tabsOpen);

            return pageCache.Get(key, changeIndex, out page);
        }

        /// <summary>
        /// The key covers everything that changes the whole page: user, rights, query string and
        /// the open-tab map. Each row carries a separate key built in BuildRow.
        /// </summary>
        private string BuildCacheKey(string user, int userRights, string queryString,
            Dictionary<string, bool> tabsOpen)
        {
            return pageCache.BuildKey("GetWebPage", PageName, user, userRights, queryString, tabsOpen);
        }

        /// <summary>
        /// Builds the full configuration page after making sure the editor copies exist and reflect
        /// the plugin's current devices. Returns the cached page when neither the key inputs nor
        /// the editor change count have changed, and the text "error" if building throws.
        /// </summary>
        public string GetWebPage(string user, int userRights, string queryString)
        {
            UsesJqAll = false;
            UsesjqTimeSpanPicker = true;
            UsesjqCheckBox = true;
            UsesjqBlockUI = true;

            // Bit 2 of userRights marks an admin: rights 3 gives admin, rights 1 does not. For
            // non-admins the buttons, criteria boxes, dropdowns and checkboxes are built disabled.
            bool isAdmin = (userRights & 2) != 0;

            var stb = new StringBuilder();

            // First call, or the first after Revert: copy the plugin's device info and record its
            // change count so later changes on the plugin side can be noticed.
            if (editorDeviceInfoCache == null)
            {
                editorDeviceInfoCache = new DeviceInfoCache(plugin.DeviceInfoCache);
                editorSourceChangeCount = plugin.DeviceInfoCache.ChangeCount;
            }
            else if (plugin.DeviceInfoCache.ChangeCount != editorSourceChangeCount)
            {
                // The plugin's devices changed since the copy was taken: refresh device data in
                // the copy and, if rules are already being edited, reapply them so tag membership
                // reflects the unsaved edits rather than the saved rules.
                editorDeviceInfoCache.UpdateDeviceInfos(plugin.DeviceInfoCache);
                editorSourceChangeCount = plugin.DeviceInfoCache.ChangeCount;
                if (editorRules != null)
                    editorDeviceInfoCache.ApplyTags(editorRules, true, false);
            }

            // Runs after the device cache is ready because ApplyTags works on it. A fresh clone
            // starts unmodified, so Revert and Save stay disabled until an edit is made.
            if (editorRules == null)
            {
                editorRules = Utilities.DeepClone(plugin.Rules);
                editorRules.Modified = false;
                editorDeviceInfoCache.ApplyTags(editorRules, true, false);
            }

            // Created once and kept across requests; Revert does not clear it, so tabs keep their
            // open state.
            if (editorTagsOpen == null)
                editorTagsOpen = new Dictionary<string, bool>();

            // Uses the editor cache's change count, so an edit that changes that count leads to a
            // rebuilt page instead of the previously cached one.
            if (GetPageFromCache(user, userRights, queryString, editorTagsOpen, editorDeviceInfoCache.ChangeCount, out string page))
                return page;

            try
            {
                reset();
                AddHeader(plugin.HsApplication.GetPageHeader(PageName, $"{plugin.Name} Configuration", "", "", false, true, false, false, false));
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivStart("pluginpage", ""));
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivStart("errormessage", "class='errormessage'"));
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivEnd());
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivEnd());
                // The outer table has five columns, matching the colspan used by each tag row and
                // by the rule editor.
                stb.Append(
                    "<table border='0' bordercolor='#FFFFFF' style='background-color:#FFFFFF' width='100%' cellpadding='3' cellspacing='1'>");

                // One row per tag in the editor copy, so tags added but not yet saved are listed
                // too.
                foreach (string tag in editorDeviceInfoCache.Tags)
                {
                    stb.Append(BuildRow(isAdmin, queryString, tag));
                }

                stb.Append("<tr><td colspan='5' class='tblCCHeader'></td></tr>");

                stb.Append("<tr><td colspan='5' class='tblCCHeader'></td></tr>");
                stb.Append("<tr><td colspan='5' class='tblCCHeader'>");
                // divConfigButtons is the id PostBackProc redraws with BuildConfigButtons when
                // only the Modified flag changed.
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivStart("divConfigButtons", ""));
                stb.Append(BuildConfigButtons(isAdmin));
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivEnd());
                // Empty holder that PostBackProc fills through UpdateDiv with dialogs such as the
                // new tag name prompt and the virtual device confirmation.
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivStart("dyndialogedit", ""));
                stb.Append(PageBuilderAndMenu.clsPageBuilder.DivEnd());
                stb.Append("</td></tr>");
                stb.Append("<tr><td colspan='5' class='tblCCHeader'>");
                stb.Append("<br>");
                stb.Append(plugin.HsApplication.GetPageFooter(false));
                stb.Append("</td></tr>");
                stb.Append("</table>");

                AddBody(stb.ToString());
                // The application's footer is already appended inside the table, so the builder's
                // default footer is turned off.
                suppressDefaultFooter = true;
                page = BuildPage();

                // Substitution happens on the finished HTML before caching, so the cached page
                // already carries the group description.
                if (!string.IsNullOrEmpty(groupDescription))
                {
                    page = page.Replace(PrefixAndTag, groupDescription);
                }

                return PutPageInCache(user, userRights, queryString, editorTagsOpen, editorDeviceInfoCache.ChangeCount,
                    page);
            }
            catch (Exception exception)
            {
                // Nothing is cached on failure, so the next request tries to build the page again.
                Utilities.WriteExceptionLog(plugin, exception, "Error in GetWebPage");
                return "error";
            }
        }

        /// <summary>
        /// Builds the Add, Revert and Save buttons; PostBackProc also calls it to redraw only this
        /// div when the Modified flag flips without a full refresh.
        /// </summary>
        private string BuildConfigButtons(bool isAdmin)
        {
            var page = new StringBuilder();

            // Form to hold the buttons
            page.Append(PageBuilderAndMenu.clsPageBuilder.FormStart("frmConfigButtons", "ConfigButtons", "Post"));

            page.Append(FormButton("AddTag", "Add a new " + PrefixAndTag, true, "", "", "", isAdmin));
            // Revert and Save are enabled only for an admin with unsaved edits; PostBackProc looks
            // for the Revert and Save keys with the value submit.
            page.Append(FormButton("Revert", "Revert Changes", true, "", "", "", isAdmin && editorRules.Modified));
            page.Append(FormButton("Save", "Save Changes", true, "", "", "", isAdmin && editorRules.Modified));

            page.Append(PageBuilderAndMenu.clsPageBuilder.FormEnd());

            return page.ToString();
        }

        /// <summary>
        /// Builds one table row holding a sliding tab for the tag: the closed face lists its
        /// devices, the open face holds the rule editor. The row HTML is cached under its own key,
        /// so unchanged tags are reused even when the whole page is rebuilt.
        /// </summary>
        private string BuildRow(bool isAdmin, string queryString, string tagKey)
        {
            string tag = editorDeviceInfoCache.Tags.Get(tagKey);
            // A tag whose stored value is empty produces no row at all.
            if (string.IsNullOrEmpty(tag))
            {
                return string.Empty;
            }

            IList<IList<TagRule>> tagRules = editorRules.RulesForTag(tag);

            // A tag with no rules, such as one coming only from device notes, gets an empty list
            // so its editor shows just the header row.
            if (tagRules == null)
            {
                tagRules = new List<IList<TagRule>>();
            }

            // Virtual devices are counted only when the page allows them; otherwise the row
            // behaves as if the tag had none.
            bool hasVirtualDevice = allowVirtualDevices && editorDeviceInfoCache.GetVirtualDevicesForTag(tag).Count > 0;

            // Includes the rule lists, the open-tab map and the trigger usage count because each
            // of them changes the row's HTML; the editor change count is passed separately on
            // lookup.
            var key = pageCache.BuildKey("GetWebPageTag", isAdmin, queryString, PageName, tagKey, tagRules,
                hasVirtualDevice, editorTagsOpen, plugin.IsTagInUseByTrigger(tag));

            if (!pageCache.Get(key, editorDeviceInfoCache.ChangeCount, out string page))
            {
                var stb = new StringBuilder();

                stb.Append("<tr><td colspan='5' class='tablecell_label'>");

                // The tab's element name is SlideRules with default indices, the same key stored
                // in editorTagsOpen and posted back to the Slide handler.
                var tab = new jqSlidingTab(BuildElementName("SlideRules", tag), PageName);
                tab.toolTip = "Open to edit rules for this tag";
                bool tabAlreadyOpen = false;

                var divStb = new StringBuilder();
                // The div id is built from the key with the tag prefix cut off; it has to equal
                // the id UpdateRuleSlider builds from the tag, or a div update would not replace
                // this content.
                divStb.Append(
                    PageBuilderAndMenu.clsPageBuilder.DivStart("div" + BuildElementName("RuleEditor", tagKey.Substring(plugin.TagPrefix.Length)), ""));
                // tabAlreadyOpen comes back true when any rule of the tag is invalid, which forces
                // the tab open so the bad rule stays visible.
                divStb.Append(BuildRuleEditorSlideOpen(isAdmin, tag, tagRules, hasVirtualDevice, out tabAlreadyOpen));

                divStb.Append(PageBuilderAndMenu.clsPageBuilder.DivEnd());
                tab.tab.AddContent(divStb.ToString());

                // Otherwise the tab takes whatever open state the browser last reported through
                // the Slide postback.
                if (!tabAlreadyOpen)
                {
                    editorTagsOpen.TryGetValue(BuildElementName("SlideRules", tag), out tabAlreadyOpen);
                }

                tab.initiallyOpen = tabAlreadyOpen;
                tab.tab.name = BuildElementName("SlideRules", tag);
                // The closed face shows the tag key and its device list; the key is HTML encoded
                // because it is user-chosen text.
                tab.tab.tabName.Unselected = "<h2>" + HttpUtility.HtmlEncode(tagKey) + "</h2>" + BuildRuleEditorSlideClosed(tag);

                // A tag with a virtual device or used by a trigger gets a plain heading and cannot
                // be renamed here; other tags get an editable name box whose TagRename post is
                // handled in PostBackProc.
                if (hasVirtualDevice || plugin.IsTagInUseByTrigger(tag) > 0)
                    tab.tab.tabName.Selected = "<h2>" + HttpUtility.HtmlEncode(tagKey) + "</h2>";
                else
                    tab.tab.tabName.Selected = "<h2>" + plugin.TagPrefix + BuildTagNameEdit(tag) + "</h2>";

                stb.Append(tab.Build());

                stb.Append("</td></tr>");

                page = pageCache.Put(key, editorDeviceInfoCache.ChangeCount, stb.ToString());
            }

            return page;
        }

        // Create an edit text box with the tag name.
        private string BuildTagNameEdit(string tag)
        {
            // Form and box share the TagRename name with default indices, so the posted key parses
            // to the tag with both indices -1 and the box value is read as the new name.
            var stb = new StringBuilder();
            stb.Append(PageBuilderAndMenu.clsPageBuilder.FormStart(BuildElementName("TagRename", tag), BuildElementName("TagRename", tag),
                "post"));
            var tagbox = new jqTextBox(BuildElementName("TagRename", tag), "text", tag, PageName, 30, true);

            tagbox.promptText = "Enter a new name for this " + PrefixAndTag;
            tagbox.toolTip = "You may rename a " + PrefixAndTag +
                             @" by clicking on it.  The tag must not be notes based or have a virtual device. The name applies to rule based " +
                             PrefixAndTag;

            stb.Append(tagbox.Build());
            stb.Append(PageBuilderAndMenu.clsPageBuilder.FormEnd());

            return stb.ToString();
        }

        // Build rule editor when slider closed.
        private string BuildRuleEditorSlideClosed(string tag)
        {
            var stb = new StringBuilder();

            stb.Append(
                "<table border='0' bordercolor='#FFFFFF' style='background-color:#FFFFFF' width='95%' cellpadding='3' cellspacing='1' align='left'>");
            stb.Append("<tr><td colspan='5' class='tablecell_label'>");

            // Lists every device carrying the tag by any means, without links to the device
            // editor.
            ListDevices(stb, tag, editorDeviceInfoCache.GetDevicesForTag(tag), TagTypeEnum.All, false);

            stb.Append("</td></tr>");
            stb.Append("</table>");

            return stb.ToString();
        }

        // Build the rule editor when slider is open.
        private string BuildRuleEditorSlideOpen(bool isAdmin, string tag, IList<IList<TagRule>> rules, bool hasVirtualDevice,
            out bool hasInvalidRules)
        {
            // hasInvalidRules is set by BuildRuleEditor and tells BuildRow to force the tab open.
            if (rules == null) rules = new List<IList<TagRule>>();
            var stb = new StringBuilder();

            // The form id carries the tag, and every control inside is named by BuildElementName,
            // so postbacks can be matched to this tag's rules.
            stb.Append(PageBuilderAndMenu.clsPageBuilder.FormStart("frm" + BuildElementName("RuleEditor", tag), BuildElementName("RuleEditor", tag), "post"));
            stb.Append(
                "<table border='0' bordercolor='#FFFFFF' style='background-color:#FFFFFF' width='95%' cellpadding='3' cellspacing='1' align='left'>");
            // The heading spans three columns, then one cell holds the virtual device toggle (left
            // empty when virtual devices are not allowed) and one the Add Ruleset button, keeping
            // the five-column layout.
            stb.Append("<tr><td class='tablecell_label' colspan='3' align='center'><h4>" + HttpUtility.HtmlEncode(plugin.BuildTagName(tag)) + " Rule Sets</h4></td>");
            stb.Append("<td class='tablecell_label' colspan='1' align='center'>");
            if (allowVirtualDevices)
            {
                AddVirtualDeviceOption(stb, isAdmin, tag, hasVirtualDevice);
            }

            stb.Append("</td><td class='tablecell_label' colspan='1' align='center'>");
            AddRuleSetButton(stb, isAdmin, tag);
            stb.Append("</td></tr>");

            BuildRuleEditor(stb, isAdmin, tag, rules, out hasInvalidRules);

            stb.Append("<tr><td class='tablecell_label' colspan='5'>");
            // A nested sliding tab splits the tag's devices by how they got it: its closed face
            // lists all devices, its open face the breakdown from BuildDevicesInTagFull.
            var tab = new jqSlidingTab(BuildElementName("SlideDevices", tag), PageName);
            tab.toolTip = "Open to see tag assignment by type";
            tab.tab.AddContent(BuildDevicesInTagFull(tag).ToString());
            bool tabAlreadyOpen = false;
            editorTagsOpen.TryGetValue(BuildElementName("SlideDevices", tag), out tabAlreadyOpen);

            tab.initiallyOpen = tabAlreadyOpen;
            tab.tab.name = BuildElementName("SlideDevices", tag);
            // ListDevices with a null builder returns a new builder, which the string
            // concatenation turns into text.
            tab.tab.tabName.Unselected = "<h3>Devices in tag:</h3><font color='black'>" +
                                         ListDevices(null, tag, editorDeviceInfoCache.GetDevicesForTag(tag), TagTypeEnum.All, false) +
                                         "</font>";
            tab.tab.tabName.Selected = "";
            stb.Append(tab.Build());
            stb.Append("</td></tr>");

            stb.Append("</table>");
            stb.Append(PageBuilderAndMenu.clsPageBuilder.FormEnd());

            return stb.ToString();
        }

        /// <summary>
        /// Appends the toggle that asks to add or remove the tag's virtual device. enabled says
        /// whether one exists now and picks the images, the pressed image showing the action a
        /// click requests. The button's VirtualDevice post only opens a confirmation dialog; the
        /// change waits for the confirmed action.
        /// </summary>
        private StringBuilder AddVirtualDeviceOption(StringBuilder html, bool isAdmin, string tag, bool enabled)
        {
            // A null builder is replaced with a new one, so callers may use the return value on
            // its own.
            if (html == null)
            {
                html = new StringBuilder();
            }

            html.Append("<p style='font-size:9px'>Virtual Device</p>");

            var button = new jqButton(BuildElementName("VirtualDevice", tag), "", PageName, false);
            button.imagePathNormal = enabled
                ? @"\images\HomeSeer\ui\Enabled.png"
                : @"\images\HomeSeer\ui\disabled.gif";
            button.imagePathPressed = enabled
                    ? @"\images\HomeSeer\ui\Delete.png"
                    : @"\images\HomeSeer\ui\Add.png";
            button.toolTip = "Create or Remove a Virtual Device for this " + PrefixAndTag;
            button.enabled = isAdmin;

            html.Append(button.Build());

            return html;
        }

        /// <summary>
        /// The button name uses default indices, so on postback the AddRule handler finds no rule
        /// list for index -1 and starts a new rule set rather than adding to an existing one.
        /// </summary>
        private StringBuilder AddRuleSetButton(StringBuilder html, bool isAdmin, string tag)
        {
            if (html == null)
            {
                html = new StringBuilder();
            }

            html.Append("<p style='font-size:9px'>Add Ruleset</p>");

            var button = new jqButton(BuildElementName("AddRule", tag), "", PageName, false);
            button.imagePathNormal = @"\images\HomeSeer\ui\Add.png";
            button.imagePathPressed = @"\images\HomeSeer\ui\Add.png";
            button.toolTip = "Add a new ruleset to this tag";
            button.enabled = isAdmin;

            html.Append(button.Build());

            return html;
        }

        /// <summary>
        /// Splits the tag's devices into three lists by source (notes only, rules only, both), each
        /// linking to the device editor, then reports how many triggers and actions use the tag.
        /// </summary>
        private StringBuilder BuildDevicesInTagFull(string tag)
        {
            var stb = new StringBuilder();

            stb.Append(
                "<table border='0' bordercolor='#FFFFFF' style='background-color:#FFFFFF' width='95%' cellpadding='3' cellspacing='1' align='left'>");

            stb.Append("<tr><td class='tablecell_label' colspan='5'>");

            stb.Append("<h3>Devices assigned exclusively by device notes:</h3><font color='black'>");
            ListDevices(stb, tag, editorDeviceInfoCache.GetDevicesForTag(tag), TagTypeEnum.Device, true);
            stb.Append("</font>");

            stb.Append("<h3>Devices assigned exclusively by rules:</h3><font color='black'>");
            ListDevices(stb, tag, editorDeviceInfoCache.GetDevicesForTag(tag), TagTypeEnum.Rule, true);
            stb.Append("</font>");

            stb.Append("<h3>Devices assigned by both device notes and rules:</h3><font color='black'>");
            ListDevices(stb, tag, editorDeviceInfoCache.GetDevicesForTag(tag), TagTypeEnum.Both, true);
            stb.Append("</font>");

            stb.Append("<h3>Tag is in use by:</h3>");
            stb.Append("<font color='black'>");
            // Counts are pluralized by hand: 1 gives "1 trigger", while 0 or 2 give "0 triggers"
            // or "2 triggers".
            int numberOfUsages = plugin.IsTagInUseByTrigger(tag);
            stb.Append(numberOfUsages);
            stb.Append(" trigger");
            if (numberOfUsages != 1)
                stb.Append('s');
            stb.Append(" and ");
            numberOfUsages = plugin.IsTagInUseByAction(tag);
            stb.Append(numberOfUsages);
            stb.Append(" action");
            if (numberOfUsages != 1)
                stb.Append('s');
            stb.Append("</font>");

            stb.Append("</td></tr>");
            stb.Append("</table>");

            return stb;
        }

        /// <summary>
        /// Writes one header row per rule set followed by one row per rule, with controls whose
        /// names carry the tag and one-based set and rule numbers. The row order matches the list
        /// order, which is what PostBackProc resolves indices against.
        /// </summary>
        private StringBuilder BuildRuleEditor(StringBuilder html, bool isAdmin, string tag, IList<IList<TagRule>> rulesList,
            out bool hasInvalidRules)
        {
            if (html == null)
            {
                html = new StringBuilder();
            }

            hasInvalidRules = false;

            int ruleSetIndex = 0;
            foreach (var ruleList in rulesList)
            {
                html.Append("<tr>");
                html.Append("<td class='tablecell_label'><h4>Match String</h4></td>");
                html.Append("<td class='tablecell_label'><h4>Match Location</h4></td>");
                html.Append("<td class='tablecell_label'><h4>Match Type</h4></td>");
                html.Append("<td class='tablecell_label' align='center'><h4>Not</h4></td>");
                html.Append("<td class='tablecell_label' align='center'>");

                // Per-set add button named with the set index and rule index -1, so the AddRule
                // handler resolves this set's list and appends to it. For example the first set of
                // tag Lights gives AddRule_1_0_Lights.
                var button = new jqButton(BuildElementName("AddRule", tag, ruleSetIndex), "", PageName, false);
                button.imagePathNormal = @"\images\HomeSeer\ui\Add.png";
                button.imagePathPressed = @"\images\HomeSeer\ui\Add.png";
                button.toolTip = "Add a new rule to this rule set";
                button.enabled = isAdmin;

                html.Append(button.Build());

                html.Append("</td>");

                html.Append("</tr>");

                int ruleIndex = 0;
                foreach (var rule in ruleList)
                {
                    // A single invalid rule anywhere in the tag is enough to force its tab open
                    // through hasInvalidRules.
                    if (!rule.IsValid) hasInvalidRules = true;
                    html.Append("<tr>");
                    html.Append("<td class='tablecell'>");
                    // Example name: the second rule of the first set of Lights is
                    // MatchCriteria_1_2_Lights, which GetRuleValue parses back to set 0, rule 1.
                    var criteriaText = new jqTextBox(BuildElementName("MatchCriteria", tag, ruleSetIndex, ruleIndex), "text", rule.Criteria,
                        PageName, 30, true);
                    criteriaText.promptText = "Please enter the match critera";
                    criteriaText.toolTip = "Enter the string to match against";
                    criteriaText.enabled = isAdmin;

                    html.Append(criteriaText.Build());
                    html.Append("</td>");

                    html.Append("<td class='tablecell'>");
                    // The dropdown is preselected with the rule's enum name, which is also the
                    // value of its entry in matchLocations.
                    html.Append(FormDropDown(BuildElementName("MatchLocation", tag, ruleSetIndex, ruleIndex),
                        matchLocations, -1, 150, true, false, true, "", isAdmin, "", rule.MatchLocation.ToString()));
                    html.Append("</td>");

                    html.Append("<td class='tablecell'>");
                    html.Append(FormDropDown(BuildElementName("MatchType", tag, ruleSetIndex, ruleIndex),
                        matchTypes, -1, 150, true, false, true, "", isAdmin, "", rule.MatchType.ToString()));
                    html.Append("</td>");

                    html.Append("<td class='tablecell' align='center'>");
                    // The NotCheck handler compares the posted value with "checked"; any other
                    // value clears Not.
                    var not = new jqCheckBox(BuildElementName("NotCheck", tag, ruleSetIndex, ruleIndex), "", PageName);
                    not.toolTip = @"If checked, then the rule result is inverted.";
                    not.@checked = rule.Not;
                    not.enabled = isAdmin;

                    html.Append(not.Build());
                    html.Append("</td>");

                    html.Append("<td class='tablecell' align='center'>");

                    // Delete removes the rule at exactly this index, so the row order here must
                    // still match the list order when the post arrives.
                    var deleteButton = new jqButton(BuildElementName("DeleteRule", tag, ruleSetIndex, ruleIndex), "", PageName, false);
                    deleteButton.imagePathNormal = @"\images\HomeSeer\ui\Delete.png";
                    deleteButton.imagePathPressed = @"\images\HomeSeer\ui\Delete.png";
                    deleteButton.toolTip = "Delete this rule";
                    deleteButton.enabled = isAdmin;

                    html.Append(deleteButton.Build());

                    html.Append("</td>");
                    html.Append("</tr>");

                    ruleIndex++;
                }

                ruleSetIndex++; 
            }

            return html;
        }

        /// <summary>
        /// Handles every form post from the page. Non-admin posts only update tab open state. For
        /// admins it applies button actions, new tag names, renames, rule field edits, rule adds
        /// and deletes, and virtual device requests to the editor copies, then asks for a full
        /// refresh or for targeted div updates. Requests that open a dialog, and Revert, return at
        /// once and skip the rest.
        /// </summary>
        public string PostBackProc(string data, string user, int userRights)
        {
            bool isAdmin = (userRights & 2) != 0;
            // Without editor state, as after Revert or before any page was built, the page is only
            // told to refresh, which makes GetWebPage create the copies.
            if (editorDeviceInfoCache == null || editorTagsOpen == null)
            {
                pageCommands.Add("refresh", "true");
                return postBackProc(PageName, data, user, userRights);
            }

            NameValueCollection parts = HttpUtility.ParseQueryString(data);

            // Matches both SlideRules and SlideDevices keys; a value ending in open means the tab
            // was opened. A tag with invalid rules stays marked open, as in BuildRow. The handler
            // returns false, so only the first Slide key in the post is recorded.
            ProcessElements(parts, "Slide", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                editorTagsOpen[formKey] = formValue.EndsWith("open", StringComparison.InvariantCultureIgnoreCase);

                if (HasInvalidRules(rulesList))
                    editorTagsOpen[formKey] = true;

                return false;
            });

            // Check if this is being done by a user and stop them anyway even though we shouldn't get a request
            if (isAdmin == false)
            {
                return postBackProc(PageName, data, user, userRights);
            }

            // refreshNeeded collects whether any handler needs a full reload; modifiedBefore lets
            // the end of the method tell whether only the button bar needs redrawing.
            bool refreshNeeded = false;
            bool modifiedBefore = editorRules.Modified;

            // Local scope to be safe if I rearange below.  Don't use value after next if statement.
            {
                string value;

                // A submit from the Add button opens the name dialog in dyndialogedit and returns;
                // the text branch further down handles the name.
                if (Web_UI_Util.GetWebDataByPartialKey(parts, "AddTag", out value) &&
                    string.Compare(value, "submit", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    Console.WriteLine("AddTag edit name request");
                    UpdateDiv("dyndialogedit", SharedUi.BuildEditTextDialog(PageName, "New " + PrefixAndTag, "Enter a name for the new " + PrefixAndTag, "",
                        ""));
                    pageCommands.Add("opendialog", "dyndialogedit");
                    BuildPage();
                    return postBackProc(PageName, data, user, userRights);
                }
            }

            if (Web_UI_Util.GetWebDataByPartialKey(parts, "Revert", out string buttonValue) &&
                string.Compare(buttonValue, "submit", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                Console.WriteLine("Revert request");
                // Dropping both copies makes the next GetWebPage clone the saved rules and device
                // data again, discarding every unsaved edit.
                editorRules = null;
                editorDeviceInfoCache = null;
                pageCommands.Add("refresh", "true");
                return postBackProc(PageName, data, user, userRights);
            }

            if (Web_UI_Util.GetWebDataByPartialKey(parts, "Save", out buttonValue) &&
                string.Compare(buttonValue, "submit", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                Console.WriteLine("Save request begin");
                // CleanRules edits editorRules in place, removing invalid rules and empty sets
                // before the clone goes to the plugin, so the saved rules hold no rule failing
                // IsValid. A tag left with no sets stays in AllRules with an empty list.
                foreach (var tagPair in editorRules.AllRules)
                {
                    CleanRules(tagPair.Value);
                }

                // A clone, not the editor object, goes to the plugin, so later edits here leave
                // the saved rules alone until the next Save.
                plugin.Rules = Utilities.DeepClone(editorRules);
                plugin.Rules.Save(plugin);
                Console.WriteLine("Save request: Save");
                // Virtual devices are created or removed from the editor copy's flags first, then
                // the plugin's own cache applies controls and is saved, in that order.
                plugin.AddOrRemoveVirtualDevices(editorDeviceInfoCache);
                Console.WriteLine("Save request: AddOrRemoveVirtualDevices");
                plugin.DeviceInfoCache.ApplyControlsToVirtualDevices();
                Console.WriteLine("Save request: ApplyControlsToVirtualDevices");
                plugin.DeviceInfoCache.SaveToCache();
                Console.WriteLine("Save request: SaveToCache");
                // Clearing Modified disables Revert and Save again once the page refreshes.
                editorRules.Modified = false;
                refreshNeeded = true;
                Console.WriteLine("Save request done");
            }

            // A text value with no data value, or a blank one, is treated as the reply from the
            // new tag name dialog.
            if (Web_UI_Util.GetWebDataByPartialKey(parts, "text", out string newTagName) &&
                (!Web_UI_Util.GetWebDataByPartialKey(parts, "data", out string dataValue) || string.IsNullOrWhiteSpace(dataValue)))
            {
                // A name typed with the prefix, case ignored, has it cut off and is trimmed; with
                // a prefix of # the input "#Lights " would become "Lights".
                if (newTagName.StartsWith(plugin.TagPrefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    newTagName = newTagName.Substring(plugin.TagPrefix.Length).Trim();
                }

                if (plugin.IsValidTagName(plugin.TagPrefix, newTagName))
                {
                    Console.WriteLine("AddTag adding new tag #" + newTagName);
                    // AddTag on the device copy decides whether the tag is new; when it returns
                    // false nothing else happens and no dialog is shown.
                    if (editorDeviceInfoCache.AddTag(newTagName))
                    {
                        try
                        {
                            // A new tag starts with one rule set holding one empty Contains rule
                            // on the full name, replacing any rules already stored under that
                            // name, and its rules tab opens on refresh.
                            var newRuleList = new List<TagRule>();
                            var rule = new TagRule(string.Empty,
                                TagRuleMatchLocation.FullName, TagRuleMatchType.Contains, false);
                            newRuleList.Add(rule);
                            var newRulesList = new List<IList<TagRule>>();
                            newRulesList.Add(newRuleList);
                            if (editorRules.AllRules.ContainsKey(newTagName))
                            {
                                editorRules.AllRules.Remove(newTagName);
                            }

                            editorRules.AllRules.Add(newTagName, newRulesList);
                            editorTagsOpen[BuildElementName("SlideRules", newTagName)] = true;
                            editorRules.Modified = true;
                            refreshNeeded = true;
                        }
                        catch (Exception exception)
                        {
                            Utilities.WriteExceptionLog(plugin, exception, "Error in PostBackProc (AddTag)");
                        }
                    }
                }
                else
                {
                    // An invalid name reopens the dialog with a hint instead of adding anything.
                    UpdateDiv("dyndialogedit", SharedUi.BuildEditTextDialog(PageName, "New " + PrefixAndTag, "Enter a valid name for the new " + PrefixAndTag, "",
                        ""));
                    pageCommands.Add("opendialog", "dyndialogedit");
                }
            }

            // A rename applies only for a valid name that differs from the old one, compared
            // case-sensitively. A tag with a virtual device is skipped and the next key examined;
            // a completed rename returns false, so one rename is done per post.
            ProcessElements(parts, "TagRename", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                if (plugin.IsValidTagName(plugin.TagPrefix, formValue) && (string.Compare(formValue, tag, StringComparison.InvariantCulture) != 0))
                {
                    if (editorDeviceInfoCache.GetVirtualDevicesForTag(tag).Count > 0)
                        return true;

                    Console.WriteLine("Renaming tag from " + tag + " to " + formValue);

                    IList<IList<TagRule>> oldTagRules = editorRules.RulesForTag(tag);

                    // Remove from old tag
                    if (oldTagRules != null)
                    {
                        // The old rules leave the old key first; they then either join an existing
                        // tag of the new name or move to a new entry under it.
                        editorRules.AllRules.Remove(tag);
                    }

                    IList<IList<TagRule>> newTagRules = editorRules.RulesForTag(formValue);

                    if (newTagRules != null) // Tag already exist append rules to list
                    {
                        // A tag that comes only from notes has no rules to append.
                        foreach (IList<TagRule> ruleToAdd in oldTagRules ?? new List<IList<TagRule>>())
                        {
                            newTagRules.Add(ruleToAdd);
                        }
                    }
                    else if (!editorRules.AllRules.ContainsKey(formValue))
                    {
                        // When the old tag had no rules, oldTagRules is null and that null is what
                        // gets stored under the new name.
                        editorRules.AllRules.Add(formValue, oldTagRules);
                    }

                    editorRules.Modified = true;
                    refreshNeeded = true;
                }

                return false;
            });

            // Blank values are ignored, so clearing the box keeps the old criteria. Returns true
            // so every criteria box in the post is checked. Each change redraws the tag's rule
            // editor, and refreshNeeded takes the result of the latest redraw.
            ProcessElements(parts, "MatchCriteria", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                if (rule != null && !string.IsNullOrWhiteSpace(formValue) && string.Compare(rule.Criteria, formValue) != 0)
                {
                    rule.Criteria = formValue;
                    editorRules.Modified = true;
                    refreshNeeded = UpdateRuleSlider(isAdmin, tag);
                }

                return true;
            });

            ProcessElements(parts, "MatchLocation", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                if (rule == null) return true;
                // The posted value is the enum name set in matchLocations; a value that does not
                // parse leaves the rule unchanged.
                if (Enum.TryParse(formValue, out TagRuleMatchLocation location))
                {
                    if (rule.MatchLocation != location)
                    {
                        rule.MatchLocation = location;
                        editorRules.Modified = true;
                        refreshNeeded =  UpdateRuleSlider(isAdmin, tag);
                    }
                }

                return true;
            });

            ProcessElements(parts, "MatchType", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                if (rule == null) return true;
                // Same rule as for locations: only a value parsing to a TagRuleMatchType and
                // differing from the current one changes the rule.
                if (Enum.TryParse(formValue, out TagRuleMatchType type))
                {
                    if (rule.MatchType != type)
                    {
                        rule.MatchType = type;
                        editorRules.Modified = true;
                        refreshNeeded = UpdateRuleSlider(isAdmin, tag);
                    }
                }

                return true;
            });

            ProcessElements(parts, "NotCheck", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                if (rule == null) return true;
                // Only the text checked, case ignored, sets Not; for example unchecked or an empty
                // value clears it.
                bool isChecked = string.Compare(formValue, "checked", StringComparison.InvariantCultureIgnoreCase) == 0;

                if (rule.Not != isChecked)
                {
                    rule.Not = isChecked;
                    editorRules.Modified = true;
                    refreshNeeded = UpdateRuleSlider(isAdmin, tag);
                }

                return true;
            });

            // Removes the rule, then its set if that became empty, then the tag's rule entry if no
            // sets remain, also turning off the tag's virtual device flag in that last case.
            // Returns false so only one delete happens per post, since after a removal later
            // indices in the same post would no longer point at the same rules.
            ProcessElements(parts, "DeleteRule", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                if (ruleList == null)
                    return true;

                Console.WriteLine("Delete rule");
                ruleList.RemoveAt(ruleIndex);
                if (ruleList.Count == 0)
                {
                    rulesList.RemoveAt(ruleSetIndex);
                    if (rulesList.Count == 0)
                    {
                        editorRules.AllRules.Remove(tag);
                        editorDeviceInfoCache.SetVirtualDeviceEnabledForTag(tag, false);
                    }
                }

                editorRules.Modified = true;

                refreshNeeded = UpdateRuleSlider(isAdmin, tag);

                return false;
            });

            // Default indices from the Add Ruleset button resolve no rule list, so a new set is
            // created; a set index from a per-set button resolves that list and the rule is
            // appended. A tag with no entry gets one first. The new rule is empty and matches on
            // Name with Contains.
            ProcessElements(parts, "AddRule", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                Console.WriteLine("AddRule");
                if (rulesList == null)
                {
                    rulesList = new List<IList<TagRule>>();
                    editorRules.AllRules.Add(tag, rulesList);
                }

                if (ruleList == null)
                {
                    ruleList = new List<TagRule>();
                    rulesList.Add(ruleList);
                }

                var newRule = new TagRule(string.Empty, TagRuleMatchLocation.Name, TagRuleMatchType.Contains, false);
                ruleList.Add(newRule);

                refreshNeeded = UpdateRuleSlider(isAdmin, tag);

                return false;
            });

            string virtualDeviceConfirmationNeeded = null;
            // Only records the tag; the change itself waits until the dialog is confirmed.
            ProcessElements(parts, "VirtualDevice", (formKey, formValue, tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) =>
            {
                virtualDeviceConfirmationNeeded = tag;
                return false;
            });

            if (virtualDeviceConfirmationNeeded != null)
            {
                string dialoge;
                // The current state picks the dialog: an existing virtual device asks for
                // deletion, otherwise for creation. The tag is passed as the reference, and the
                // chosen action arrives in a later post.
                if (editorDeviceInfoCache.GetVirtualDevicesForTag(virtualDeviceConfirmationNeeded).Count > 0)
                {
                    Console.WriteLine("Virtual Device deletion confirmation needed");
                    dialoge = Web_UI_Util.ConfirmationDialog(PageName, "Delete Virtual Device",
                        "Confirm deletion of the virtual deivce for " + plugin.BuildTagName(virtualDeviceConfirmationNeeded), virtualDeviceConfirmationNeeded, 
                        "DeleteVirtualDevice");
                }
                else
                {
                    Console.WriteLine("Virtual Device addition confirmation needed");
                    dialoge = Web_UI_Util.ConfirmationDialog(PageName, "Add Virtual Device",
                        "Confirm creation of the virtual deivce for " + plugin.BuildTagName(virtualDeviceConfirmationNeeded), virtualDeviceConfirmationNeeded, 
                        "AddVirtualDevice");
                }
                UpdateDiv("dyndialogedit", dialoge);
                pageCommands.Add("opendialog", "dyndialogedit");
                BuildPage();
                return postBackProc(PageName, data, user, userRights);
            }
            
            // These request require a reference value so deal separeatly
            if (Web_UI_Util.GetWebDataByPartialKey(parts, "action", out string actionValue) &&
                Web_UI_Util.GetWebDataByPartialKey(parts, "reference", out string referenceValue) &&
                !string.IsNullOrWhiteSpace(referenceValue))
            {
                // Only the editor copy's flag changes here; the device is created or removed by
                // AddOrRemoveVirtualDevices on Save.
                switch (actionValue)
                {
                    case "AddVirtualDevice":
                        Console.WriteLine("Virtual Device addition confirmation received");
                        editorDeviceInfoCache.SetVirtualDeviceEnabledForTag(referenceValue, true);
                        editorRules.Modified = true;
                        refreshNeeded = true;
                        break;
                    case "DeleteVirtualDevice":
                        Console.WriteLine("Virtual Device deletion confirmation received");
                        editorDeviceInfoCache.SetVirtualDeviceEnabledForTag(referenceValue, false);
                        editorRules.Modified = true;
                        refreshNeeded = true;
                        break;
                }
            }

            // A full refresh reapplies tags first so the rebuilt page shows current device
            // membership; when only the Modified flag changed, just the button bar is redrawn.
            if (refreshNeeded)
            {

                editorDeviceInfoCache.ApplyTags(editorRules, true, false);
                pageCommands.Add("refresh", "true");
            }
            else if (modifiedBefore != editorRules.Modified)
            {
                UpdateDiv("divConfigButtons", BuildConfigButtons(isAdmin));
            }

            return postBackProc(PageName, data, user, userRights);
        }

        /// <summary>
        /// Reapplies the editor rules and replaces the tag's rule editor div in place. Returns
        /// false when that worked and true on any exception, which callers store in refreshNeeded
        /// to fall back to a full reload.
        /// </summary>
        private bool UpdateRuleSlider(bool isAdmin, string tag)
        {
            try
            {
                editorDeviceInfoCache.ApplyTags(editorRules, true, false);
                UpdateDiv("div" + BuildElementName("RuleEditor", tag),
                    BuildRuleEditorSlideOpen(isAdmin, tag, editorRules.RulesForTag(tag), allowVirtualDevices && editorDeviceInfoCache.GetVirtualDevicesForTag(tag).Count > 0, out _));
                return false;
            }
            catch
            {
                // If we are here then there are problems with rules editor so refresh.
                return true;
            }
        }

        /// <summary>
        /// Queues new HTML for a div, applying the same groupDescription substitution as GetWebPage
        /// so partial updates use the same wording as the full page.
        /// </summary>
        private void UpdateDiv(string div, string html)
        {
            if (!string.IsNullOrEmpty(groupDescription))
            {
                html = html.Replace(PrefixAndTag, groupDescription);
            }

            divToUpdate.Add(div, html);
        }

        /// <summary>
        /// Runs the handler for each posted key that starts with elementStartsWith and parses as
        /// element_set_rule_tag, resolving the indices against editorRules; keys that do not parse
        /// are skipped. Negative or out-of-range indices give a null ruleList or rule rather than
        /// an error. Returns false as soon as a handler does, true otherwise, including when no key
        /// matched.
        /// </summary>
        private bool ProcessElements(NameValueCollection postData, string elementStartsWith, PostBackDelegate postBackDelegate)
        {
            if (GetPostValue(postData, elementStartsWith,
                out IList<string> values, out IList<string> keys))
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    // GetRuleValue turns the one-based numbers back into zero-based indices; a 0
                    // in the key becomes -1 and resolves to nothing below.
                    if (GetRuleValue(keys[i], out string tag, out int ruleSetIndex, out int ruleIndex))
                    {
                        IList<TagRule> ruleList = null;
                        IList<IList<TagRule>> rulesList = editorRules.RulesForTag(tag);

                        if (rulesList != null
                            && ruleSetIndex >= 0 && ruleSetIndex < rulesList.Count)
                        {
                            ruleList = rulesList[ruleSetIndex];
                        }


                        TagRule rule = null;
                        if (ruleList != null
                            && ruleIndex >= 0 && ruleIndex < ruleList.Count)
                        {
                            rule = ruleList[ruleIndex];
                        }

                        if (postBackDelegate(keys[i], values[i], tag, ruleSetIndex, ruleIndex, rulesList, ruleList, rule) == false)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Filters devices by how they carry the tag: Device keeps those whose notes tags include
        /// it, Rule those whose rule tags include it, Both those having it in both sets, and All
        /// keeps every device. Names are shown as [location] name, joined with commas and ended
        /// with a period, or (none) when the list is empty.
        /// </summary>
        private StringBuilder ListDevices(StringBuilder html, 
            string tag, ISet<int> devices, TagTypeEnum tagType, bool linkToDeviceEditor)
        {
            var deviceNames = new List<KeyValuePair<string, int>>();
            var nameBuilder = new StringBuilder();

            foreach (int device in devices)
            {
                nameBuilder.Clear();
                // Tag sets are fetched only when the filter needs them; for All both are fetched
                // but none of the checks below skips a device.
                ISet<string> deviceTags = tagType != TagTypeEnum.Rule ? editorDeviceInfoCache.GetDeviceTags(device, TagTypeEnum.Device) : null;
                if (tagType == TagTypeEnum.Device && (deviceTags == null || !deviceTags.Contains(tag)))
                    continue;

                ISet<string> ruleTags = tagType != TagTypeEnum.Device ? editorDeviceInfoCache.GetDeviceTags(device, TagTypeEnum.Rule) : null;
                if (tagType == TagTypeEnum.Rule && (ruleTags == null  || !ruleTags.Contains(tag)))
                    continue;
                
                if (tagType == TagTypeEnum.Both
                    && (deviceTags == null || !deviceTags.Contains(tag) 
                        || ruleTags == null || !ruleTags.Contains(tag)))
                {
                    continue;
                }

                string location = editorDeviceInfoCache.GetDeviceInfo(device).LocationName;
                if (!string.IsNullOrEmpty(location))
                {
                    nameBuilder.Append('[');
                    nameBuilder.Append(location);
                    nameBuilder.Append("] ");
                }

                nameBuilder.Append(editorDeviceInfoCache.GetDeviceInfo(device).Name);
                deviceNames.Add(new KeyValuePair<string, int>(nameBuilder.ToString(), device));
            }


            if (html == null)
            {
                html = new StringBuilder();
            }

            // Sorting happens after filtering, so commas and the final period follow display
            // order, case ignored; for example Lamp and Fan give "Fan, Lamp.".
            deviceNames.Sort((x, y) => string.Compare(x.Key, y.Key,
                StringComparison.InvariantCultureIgnoreCase));

            int count = 0;
            foreach (var deviceName in deviceNames)
            {
                count++;
                if (count > 1)
                {
                    html.Append(", ");
                }

                if (linkToDeviceEditor)
                {
                    // Each link opens the device utility page for that device reference in edit
                    // mode.
                    html.Append("<a HREF='/deviceutility?ref=" + deviceName.Value + "&edit=1'>");
                }

                // Names are HTML encoded because they come from device data.
                html.Append(HttpUtility.HtmlEncode(deviceName.Key));

                if (linkToDeviceEditor)
                {
                    html.Append("</a>");
                }
            }

            if (count > 0)
            {
                html.Append(".");
            }
            else
            {
                html.Append("(none)");
            }

            return html;
        }

        /// <summary>
        /// True if any non-null rule reports IsValid false; a null list counts as having no invalid
        /// rules.
        /// </summary>
        private bool HasInvalidRules(IList<IList<TagRule>> rulesList)
        {
            if (rulesList == null) return false;
                foreach (var ruleList in rulesList)
            {
                foreach (var rule in ruleList)
                {
                    if (rule != null && !rule.IsValid)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Edits the list in place: null or invalid rules are removed, then any null or emptied set
        /// is removed. An index advances only when nothing was removed at it, so no item is
        /// skipped. Example: sets [valid, invalid] and [invalid] become one set [valid]. Returns
        /// the same list, or null for null.
        /// </summary>
        private IList<IList<TagRule>> CleanRules(IList<IList<TagRule>> rulesList)
        {
            if (rulesList == null)
                return rulesList;

            int ruleSetIndex = 0;
            while (ruleSetIndex < rulesList.Count)
            {
                if (rulesList[ruleSetIndex] == null)
                {
                    rulesList.RemoveAt(ruleSetIndex);
                    continue;
                }

                int ruleIndex = 0;
                while (ruleIndex < rulesList[ruleSetIndex].Count)
                {
                    if (rulesList[ruleSetIndex][ruleIndex] == null ||
                      !rulesList[ruleSetIndex][ruleIndex].IsValid)
                    {
                        rulesList[ruleSetIndex].RemoveAt(ruleIndex);
                        continue;
                    }

                    ++ruleIndex;
                }

                if (rulesList[ruleSetIndex].Count == 0)
                {
                    rulesList.RemoveAt(ruleSetIndex);
                }
                else
                {
                    ++ruleSetIndex;
                }
            }

            return rulesList;
        }

        /// <summary>
        /// Gathers every posted key with the given ordinal prefix, together with its trimmed value.
        /// Both lists are filled in the same order, so values[i] belongs to keys[i]. When nothing
        /// matches, both stay null and the method returns false.
        /// </summary>
        private static bool GetPostValue(NameValueCollection postData, string valueNameStartsWith, out IList<string> values, out IList<string> keys)
        {
            values = null;
            keys = null;
            foreach (string key in postData)
            {
                // The prefix test is case-sensitive, so "Slide" matches both SlideRules and
                // SlideDevices keys but not "slide".
                if (key != null && key.StartsWith(valueNameStartsWith, StringComparison.InvariantCulture))
                {
                    if (values == null)
                    {
                        values = new List<string>();
                    }

                    // NameValueCollection.Get joins repeated values for one key with commas, and
                    // the joined text is then trimmed.
                    values.Add(postData.Get(key).Trim());

                    if (keys == null)
                    {
                        keys = new List<string>();
                    }

                    keys.Add(key);
                }
            }

            return (values != null && values.Count > 0);
        }

        /// <summary>
        /// Parses a name made by BuildElementName. Splitting into at most four parts keeps
        /// underscores inside the tag: MatchType_1_3_Living_Room gives set 0, rule 2 and tag
        /// Living_Room. Returns false when there are fewer than four parts, either number fails to
        /// parse, or the tag is blank.
        /// </summary>
        private static bool GetRuleValue(string data, out string tag, out int ruleSetIndex, out int ruleIndex)
        {
            tag = string.Empty;
            ruleSetIndex = -1;
            ruleIndex = -1;

            var delimitor = new[] { '_' };
            string[] values = data.Split(delimitor, 4);
            if (values.Length == 4)
            {
                if (!int.TryParse(values[1], out ruleSetIndex))
                {
                    return false;
                }

                ruleSetIndex = ruleSetIndex - 1;

                if (!int.TryParse(values[2], out ruleIndex))
                {
                    return false;
                }

                ruleIndex = ruleIndex - 1;

                tag = values[3].Trim();
                return !string.IsNullOrWhiteSpace(tag);
            }

            return false;
        }

        /// <summary>
        /// Builds element_set_rule_tag with one-based numbers, so default indices of -1 show as 0.
        /// Example: ("NotCheck", "Lights", 0, 2) gives NotCheck_1_3_Lights and ("SlideRules",
        /// "Lights") gives SlideRules_0_0_Lights. GetRuleValue reverses this.
        /// </summary>
        private static string BuildElementName(string element, string tag, int ruleSetIndex = -1, int ruleIndex = -1)
        {
            var stb = new StringBuilder();
            stb.Append(element);
            stb.Append('_');
            stb.Append(ruleSetIndex+1);
            stb.Append('_');
            stb.Append(ruleIndex+1);
            stb.Append('_');
            stb.Append(tag);
            return stb.ToString();
        }
    }
}
