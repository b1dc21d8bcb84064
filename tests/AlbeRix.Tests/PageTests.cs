/*
 * Tests the tag configuration page and the shared web helpers through the test host. Each page
 * test starts a plugin, serves and registers the tag page, then drives it with GETs and
 * URL-encoded form posts. It checks the returned HTML, the partial div updates and the refresh
 * command. Edits stay on the plugin between calls, so tests post edits and re-read the page before
 * they save or revert. After a save they check the INI sections and the plugin's rule and device
 * caches. User rights passed to the host decide which controls are enabled and whether posts are
 * accepted.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Xunit;

namespace AlbeRix.Tests
{
    public class TagConfigPageTests : HostTestBase
    {
        /// <summary>
        /// Set by OpenPage or by the test itself and then read by Page and Post; xUnit builds a new
        /// class instance for every test, so no plugin carries over between tests.
        /// </summary>
        private TestPlugin plugin;

        /// <summary>
        /// Order matters: the plugin must be started and the page served and registered before the
        /// first GET. That GET builds the edit state that later posts address; a post without it
        /// only gets the refresh command, as the last test shows. Rights 2 is the admin level these
        /// tests edit with, and 0 gives the read-only view.
        /// </summary>
        private string OpenPage(string groupDescription = null, int userRights = 2)
        {
            this.plugin = this.Start();
            this.plugin.ServeTagPage(groupDescription);
            this.plugin.RegisterWebPage(this.plugin.TagPageName);
            return this.Page(userRights);
        }

        /// <summary>
        /// Each call renders the page again from the plugin's current edit state, so a test can
        /// read back what its posts changed.
        /// </summary>
        private string Page(int userRights = 2) => this.Host.GetPage(this.plugin.TagPageName, "user", userRights);

        /// <summary>
        /// The data is a URL-encoded form body, for example "text=%23Porch&amp;data=" sends the
        /// dialog field text as "#Porch".
        /// </summary>
        private string Post(string data, int userRights = 2) => this.Host.PostPage(this.plugin.TagPageName, data, "user", userRights);

        /// <summary>
        /// Returns the markup from "&lt;button id='name'" up to but not including
        /// "&lt;/button&gt;", so EndsWith can check the last attribute together with the label,
        /// e.g. " disabled&gt;Save Changes". A missing button gives a start of -1, and Substring
        /// then throws and fails the test.
        /// </summary>
        private static string ButtonIn(string page, string name)
        {
            int start = page.IndexOf("<button id='" + name + "'");
            return page.Substring(start, page.IndexOf("</button>", start) - start);
        }

        [Fact]
        public void Page_ListsTagsAndDevicesForAdminsToEdit()
        {
            string page = this.OpenPage();

            Assert.Contains("<title>" + this.plugin.Name + " Configuration</title>", page);
            Assert.Contains("<h2>#Lights</h2>", page);
            Assert.Contains("Kitchen Light", page);
            // The page is expected to hold a label row spanning five columns.
            Assert.Contains("<tr><td colspan='5' class='tablecell_label'><", page);
            Assert.DoesNotContain(" disabled", ButtonIn(page, "AddTag"));
            // With no pending edits, Save is rendered disabled.
            Assert.EndsWith(" disabled>Save Changes", ButtonIn(page, "Save"));
            // With rights 0, the add button is disabled, and its label still uses the default
            // "#Tag" word.
            Assert.EndsWith(" disabled>Add a new #Tag", ButtonIn(this.Page(0), "AddTag"));
        }

        [Fact]
        public void Page_GroupDescriptionReplacesTheTagWord()
        {
            // A group description of "Scene" takes the place of "#Tag" in labels, here on the add
            // button.
            Assert.Contains(">Add a new Scene</button>", this.OpenPage("Scene"));
            this.Post("text=Porch&data=");
            // The GET after adding Porch renders the controls whose names, such as
            // MatchCriteria_1_1_Porch, the following posts refer to.
            this.Page();
            this.Post("MatchCriteria_1_1_Porch=Lamp");
            this.Post("Save=submit");
            this.Page();

            // After the save, a criteria change answers with partial updates for the rule editor
            // div and the config buttons, not a full refresh. None of the returned text may fall
            // back to the "#Tag" word.
            string update = this.Post("MatchCriteria_1_1_Porch=Kitchen");
            Assert.Contains("div|divRuleEditor_0_0_Porch|", update);
            Assert.Contains("div|divConfigButtons|", update);
            Assert.DoesNotContain("#Tag", update);
        }

        [Fact]
        public void AddTag_AsksForANameAndReasksWhenInvalid()
        {
            this.OpenPage();
            Assert.Contains("cmd|opendialog|dyndialogedit", this.Post("AddTag=submit"));

            // "bad+name" decodes to "bad name"; the space makes the name invalid, so the dialog is
            // opened again with a prompt and nothing is added.
            string invalid = this.Post("text=bad+name&data=");
            Assert.Contains("Enter a valid name for the new #Tag", invalid);
            Assert.Contains("cmd|opendialog|dyndialogedit", invalid);
            // "%23Porch" decodes to "#Porch"; it is accepted with a refresh, and the heading then
            // reads "#Porch", so the leading # is not doubled.
            Assert.Equal("cmd|refresh|true\n", this.Post("text=%23Porch&data="));

            string page = this.Page();
            Assert.Contains("<h2>#Porch</h2>", page);
            Assert.DoesNotContain("bad", page);
            // The new tag is a pending edit, so Save now ends in "'>Save Changes" without "
            // disabled".
            Assert.EndsWith("'>Save Changes", ButtonIn(page, "Save"));
        }

        [Fact]
        public void EditRuleThenSave_StoresRulesInIniAndPlugin()
        {
            this.OpenPage();
            this.Post("text=Porch&data=");
            this.Page();
            // Changing a criterion answers with a partial update of the Porch rule editor div.
            Assert.Contains("div|divRuleEditor_0_0_Porch|", this.Post("MatchCriteria_1_1_Porch=Temperature"));
            // Sets location, match type and the negation checkbox of rule 1_1, which together make
            // the stored rule checked below.
            this.Post("MatchLocation_1_1_Porch=Name&MatchType_1_1_Porch=Exact&NotCheck_1_1_Porch=checked");
            // The test expects AddRule_0_0 to create a field indexed 2_1 and AddRule_1_0 one
            // indexed 1_2.
            this.Post("AddRule_0_0_Porch=submit");
            this.Post("AddRule_1_0_Porch=submit");
            Assert.Contains("name='MatchCriteria_2_1_Porch'", this.Page());
            Assert.Contains("name='MatchCriteria_1_2_Porch'", this.Page());

            Assert.Equal("cmd|refresh|true\n", this.Post("Save=submit"));

            // Only one rule is stored even though two were added. It is written as location, match
            // type, negation flag and criteria, in the order posted above.
            Assert.Equal(new[] { "Tag1=Porch" }, this.Host.GetINISectionEx("Tags", this.plugin.IniFileName()));
            Assert.Equal(new[] { "Tag1_Rule_1_1=Name,Exact,True,Temperature" }, this.Host.GetINISectionEx("Rules", this.plugin.IniFileName()));
            // Name, Exact and negated means every fixture device not named exactly "Temperature",
            // which the test expects to be these four devices.
            Assert.Equal(new[] { this.Lamp, this.LampPower, this.LampEnergy, this.Kitchen }, this.plugin.DeviceInfoCache.GetDevicesForTag("Porch").OrderBy(d => d));
            Assert.Single(this.plugin.Rules.RulesForTag("Porch")[0]);
        }

        [Fact]
        public void Page_AfterEditsAndANewHomeSeerDevice_ShowsBoth()
        {
            this.OpenPage();
            this.Post("text=Porch&data=");
            this.Page();
            this.Post("MatchCriteria_1_1_Porch=Temperature");
            Assert.Contains("value='Temperature'", this.Page());

            // The device is added and another one changed while edits are pending; the page must
            // show the new device and still keep the unsaved criterion.
            this.Host.AddDevice(new Scheduler.Classes.DeviceClass { Name = "Porch Lamp", UserNote = "#Porch" });
            this.Host.ChangeDevice(this.Sensor, d => { }, "Image");

            string page = this.Page();
            Assert.Contains("value='Temperature'", page);
            Assert.Contains("Porch Lamp", page);
        }

        [Fact]
        public void RenameAndDeleteLastRule_MoveThenDropTheTag()
        {
            this.OpenPage();
            this.Post("text=Porch&data=");
            this.Page();
            // Renaming moves the tag and its rule fields to Deck before any save.
            this.Post("TagRename_0_0_Porch=Deck");
            Assert.Contains("<h2>#Deck</h2>", this.Page());
            // A rename posted for Climate answers with the refresh command, and Deck's rule fields
            // are still there afterwards.
            Assert.Equal("cmd|refresh|true\n", this.Post("TagRename_0_0_Climate=Deck"));
            Assert.Contains("name='MatchCriteria_1_1_Deck'", this.Page());

            // Deleting the only rule and saving removes the tag from the page, the Tags section
            // and the plugin's rules.
            this.Post("DeleteRule_1_1_Deck=submit");
            this.Post("Save=submit");

            Assert.DoesNotContain("Deck", this.Page());
            Assert.Empty(this.Host.GetINISectionEx("Tags", this.plugin.IniFileName()));
            Assert.Null(this.plugin.Rules.RulesForTag("Deck"));
        }

        [Fact]
        public void Revert_DiscardsEdits()
        {
            this.OpenPage();
            this.Post("text=Porch&data=");
            Assert.Contains("#Porch", this.Page());

            // Revert answers with the refresh command; the unsaved tag disappears and never
            // reached the plugin's rules.
            Assert.Equal("cmd|refresh|true\n", this.Post("Revert=submit"));

            Assert.DoesNotContain("#Porch", this.Page());
            Assert.Null(this.plugin.Rules.RulesForTag("Porch"));
        }

        [Fact]
        public void NonAdmin_OnlyOpensTabs()
        {
            this.OpenPage(userRights: 0);
            // With rights 0 an edit post returns an empty string and changes nothing.
            Assert.Equal("", this.Post("text=Porch&data=", 0));
            // Opening a slide is still allowed, and the open state is rendered back as
            // data-open='True'.
            this.Post("SlideRules_0_0_Lights=open", 0);

            string page = this.Page(0);
            Assert.DoesNotContain("#Porch", page);
            Assert.Contains("id='SlideRules_0_0_Lights' title='Open to edit rules for this tag' data-page='" + this.plugin.TagPageName + "' data-open='True'", page);
        }

        [Fact]
        public void VirtualDevice_IsAddedAndDeletedAfterConfirmation()
        {
            this.OpenPage();
            // The first press does not act. It returns a confirmation form whose hidden action and
            // reference fields are then posted back.
            string confirm = this.Post("VirtualDevice_0_0_Lights=submit");
            Assert.Contains("name='action' value='AddVirtualDevice'", confirm);
            Assert.Contains("name='reference' value='Lights'", confirm);

            Assert.Equal("cmd|refresh|true\n", this.Post("action=AddVirtualDevice&reference=Lights"));

            // After the add, the same button asks to confirm a delete instead.
            Assert.Contains("name='action' value='DeleteVirtualDevice'", this.Post("VirtualDevice_0_0_Lights=submit"));
            Assert.Contains("Enabled.png", this.Page());
        }

        [Fact]
        public void Post_BeforeThePageWasBuilt_AsksForARefresh()
        {
            // Same setup as OpenPage but with no GET, so the plugin has no page state to apply the
            // post to.
            this.plugin = this.Start();
            this.plugin.ServeTagPage();
            this.plugin.RegisterWebPage(this.plugin.TagPageName);
            Assert.Equal("cmd|refresh|true\n", this.Post("text=Porch&data="));
        }
    }

    public class WebHelperTests : HostTestBase
    {
        /// <summary>
        /// The "U" and 7 passed to the base show up as the "U_ID7" suffix of every control name
        /// asserted below.
        /// </summary>
        private class Ui : SharedUi
        {
            public Ui() : base("U", 7) { }
        }

        [Fact]
        public void PluginHelpers_BuildButtonsIdsAndPageNames()
        {
            var plugin = new TestPlugin("My Plugin");
            // The id is "o" plus the name. The second argument false gives an onclick that blocks
            // the UI, HTML-encoded inside the attribute, and the third argument true adds "
            // disabled".
            string button = plugin.Button("save", false, true);

            Assert.StartsWith("<button id='osave' name='save'", button);
            Assert.Contains("onclick='" + System.Net.WebUtility.HtmlEncode(Web_UI_Util.JsFuncStr_BlockUi()) + "'", button);
            Assert.EndsWith(" disabled>Go</button>", button);
            Assert.Contains("onclick=''", plugin.Button("save", true, false));
            // Spaces are dropped from the plugin name in ids.
            Assert.Equal("MyPlugin_save", plugin.Id("save"));
            Assert.Equal("cfg?ref=12&plugin=My Plugin&instance=&action=pluginpost", plugin.ConfigPage("cfg", 12));
        }

        [Fact]
        public void SharedUi_BuildsNamedControls()
        {
            var ui = new Ui();
            // Values are HTML-encoded, so the apostrophe becomes &#39;, and the last argument goes
            // into a hidden "data" field.
            string dialog = SharedUi.BuildEditTextDialog("page", "Title", "Message", "a'b", "hidden");
            Assert.Contains("<input name='data' value='hidden' type='hidden'>", dialog);
            Assert.Contains("<input name='text' value='a&#39;b'>", dialog);
            Assert.Contains("<textarea name='text'", SharedUi.BuildEditTextDialog("page", "Title", "", multiLine: true));
            // The name is the prefix, then "CountValue", then the suffix; true renders the input
            // with type 'percentage'.
            Assert.Contains("name='preCountValueU_ID7' type='percentage' value='5'", ui.BuildCountEdit(null, "5", true, "pre").ToString());
            // Keys are the labels shown and values are the option values, so "4" selects Kitchen.
            var devices = new NameValueCollection { { "Lamp", "1" }, { "Kitchen", "4" } };
            string selector = ui.BuildDeviceSelector(null, devices, "4").ToString();
            Assert.Contains("<select name='DeviceSelectU_ID7'", selector);
            Assert.Contains("<option value='4' selected>Kitchen</option>", selector);
            Assert.Contains(">3 devices</span>", ui.BuildFormLabel(null, "{0} devices", 3).ToString());
            Assert.Contains("name='TimeSpanValueU_ID7' value='1:2:3:4'", ui.BuildTimeSpanEdit(null, new TimeSpan(1, 2, 3, 4)).ToString());
        }

        /// <summary>
        /// Output starts at the largest nonzero unit and then lists every smaller unit down to
        /// seconds. For example, one day and five seconds gives "1d, 0h, 0m, 5s", appended after
        /// any text already in the builder.
        /// </summary>
        [Theory]
        [InlineData("", 0, 0, 0, 5, "5s")]
        [InlineData("", 1, 0, 0, 5, "1d, 0h, 0m, 5s")]
        [InlineData("", 0, 2, 0, 0, "2h, 0m, 0s")]
        [InlineData("", 0, 0, 3, 0, "3m, 0s")]
        [InlineData("in ", 0, 0, 0, 5, "in 5s")]
        public void TimeSpanDescription_NeverSkipsAUnit(string before, int days, int hours, int minutes, int seconds, string expected)
        {
            Assert.Equal(expected, SharedUi.AddTimeSpanDescription(new StringBuilder(before), new TimeSpan(days, hours, minutes, seconds)).ToString());
        }

        /// <summary>
        /// Both ':' and '.' separate days, hours, minutes and seconds. "0:30:75:10" clamps to 23
        /// hours and 59 minutes, keeps 10 seconds and flags the change. A leading minus is dropped
        /// unless negatives are allowed, where -1 day plus 2 hours gives -22:00:00. A non-number
        /// part counts as 0, and fewer than four parts fail with a zero span.
        /// </summary>
        [Theory]
        [InlineData("1:2:3:4", false, true, "1.02:03:04", false)]
        [InlineData("1.2.3.4", false, true, "1.02:03:04", false)]
        [InlineData("0:30:75:10", false, true, "23:59:10", true)]
        [InlineData("-1:2:0:0", false, true, "1.02:00:00", false)]
        [InlineData("-1:2:0:0", true, true, "-22:00:00", false)]
        [InlineData("x:1:2:3", false, true, "01:02:03", false)]
        [InlineData("1:2", false, false, "00:00:00", false)]
        public void ParseTimeSpan_ClampsAndFlagsChanges(string posted, bool allowNegative, bool parsed, string expected, bool modified)
        {
            Assert.Equal(parsed, SharedUi.ParseTimeSpanControlEx(posted, out TimeSpan timeSpan, out bool wasModified, allowNegative));
            Assert.Equal(TimeSpan.Parse(expected), timeSpan);
            Assert.Equal(modified, wasModified);
            // The short form must agree with the extended one on whether the text parsed.
            Assert.Equal(parsed, SharedUi.ParseTimeSpanControl(posted, out timeSpan));
        }
    }
}
