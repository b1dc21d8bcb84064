/*
 * Tests how the plug-in assigns tags to the host's test devices, from "#" words in device notes
 * and from tag rules, and checks its tag-name checks, rule persistence and virtual tag devices.
 * Most tests go through Tagged, which starts one plug-in per test, installs a rule set for tag "T"
 * and reads back the sorted device refs. Refs turns comma-separated device names into sorted refs,
 * so results compare without depending on order. The expected results rest on the names,
 * locations, types, parent links and notes that HostTestBase gives the five devices.
 */
using System.Collections.Generic;
using System.Linq;
using HomeSeerAPI;
using HomeSeerAPI.VSVGPairs;
using Scheduler.Classes;
using Xunit;
using L = AlbeRix.TagRuleMatchLocation;
using M = AlbeRix.TagRuleMatchType;

namespace AlbeRix.Tests
{
    /// <summary>
    /// Each xUnit test gets a new instance, so the plugin field and the host devices are never
    /// shared between tests.
    /// </summary>
    public class TagTests : HostTestBase
    {
        /// <summary>
        /// Started on first use by Tagged and kept, so later Tagged calls in the same test replace
        /// the rules on the running plug-in instead of starting another one.
        /// </summary>
        private TestPlugin plugin;

        /// <summary>
        /// TagRule's constructor takes the criteria first; this helper takes location and match
        /// type first so the rule tables read left to right.
        /// </summary>
        private static TagRule R(L location, M type, string criteria, bool not = false) => new TagRule(criteria, location, type, not);

        /// <summary>Gives the plug-in rules for tag "T" (OR of the sets, AND within one) and returns its devices.</summary>
        private int[] Tagged(params TagRule[][] sets)
        {
            // Reuses the plug-in if a test already started one, so several rule sets can be tried
            // in one test.
            this.plugin = this.plugin ?? this.Start();
            var rules = new TagRules();
            // Each set becomes one inner list, and the outer list order follows the arguments. The
            // cast is needed because a List<List<TagRule>> cannot be used as a
            // List<IList<TagRule>>.
            rules.AllRules["T"] = sets.Select(set => (IList<TagRule>)set.ToList()).ToList();
            // The tests read the cache right after this assignment, so they expect setting Rules
            // to recompute tag membership.
            this.plugin.Rules = rules;
            // Sorted so the result can be compared with the sorted array from Refs.
            return this.plugin.DeviceInfoCache.GetDevicesForTag("T").OrderBy(d => d).ToArray();
        }

        [Fact]
        public void Tags_ComeFromNotesAndRules()
        {
            // Assigned to the field as well, so the Tagged call below reuses this plug-in instead
            // of starting a second one.
            var plugin = this.plugin = this.Start();
            var cache = plugin.DeviceInfoCache;
            // Only "Kitchen Light" contains "light", matched regardless of case.
            Assert.Equal(new[] { this.Kitchen }, this.Tagged(new[] { R(L.Name, M.Contains, "light") }));

            // Keys carry the "#" prefix passed by TestPlugin. Climate and Lights come from notes
            // and T from the rule. The note's "#!Excluded" adds no key.
            Assert.Equal(new[] { "#Climate", "#Lights", "#T" }, cache.Tags.AllKeys);
            Assert.Equal(new[] { "Lights", "T" }, cache.GetDeviceTags(this.Kitchen, TagTypeEnum.All).OrderBy(t => t));
            Assert.Equal(new[] { "T" }, cache.GetDeviceTags(this.Kitchen, TagTypeEnum.Rule));
            Assert.Equal(new[] { "Lights" }, cache.GetDeviceTags(this.Kitchen, TagTypeEnum.Device));
            Assert.Empty(cache.GetDeviceTags(this.Kitchen, TagTypeEnum.Both));
            // The "#!Excluded" note word ends up here instead of among the device's tags.
            Assert.Equal(new[] { "Excluded" }, cache.GetDeviceInfo(this.Kitchen).ExcludedTags);
            Assert.Empty(cache.GetDevicesForTag("Nothing"));
            // The plug-in is expected to publish the Lights device set as a host variable that
            // holds an ISet<int>.
            Assert.Equal(new[] { this.Kitchen }, (ISet<int>)this.Host.GetVar("##Lights_Devices"));
            Assert.True(cache.AddTag("Porch"));
            // The second add differs only in case, so it is refused as a duplicate.
            Assert.False(cache.AddTag("porch"));
            Assert.Equal("#Porch", plugin.BuildTagName("Porch"));
        }

        [Theory]
        [InlineData(M.Exact, "kitchen light", "Kitchen")]
        [InlineData(M.Contains, "LIGHT", "Kitchen")]
        [InlineData(M.StartsWith, "lamp", "Lamp,LampPower,LampEnergy")]
        [InlineData(M.EndsWith, "power", "LampPower")]
        [InlineData(M.Wildcard, "L*p ?ower", "LampPower")]
        [InlineData(M.Wildcard, "*[0-9]*", "")]
        public void Rules_MatchEachType(M type, string criteria, string expected)
        {
            // Names are "Lamp", "Lamp Power", "Lamp Energy", "Kitchen Light" and "Temperature".
            // For the wildcard "L*p ?ower", "*" spans "am" and "?" matches "P", so only "Lamp
            // Power" matches. No name matches "*[0-9]*".
            Assert.Equal(this.Refs(expected), this.Tagged(new[] { R(L.Name, type, criteria) }));
        }

        [Theory]
        [InlineData(L.FullName, "Bedroom Temperature", "Sensor")]
        [InlineData(L.Location1, "Living", "Lamp,LampPower,LampEnergy")]
        [InlineData(L.Location2, "First", "Sensor")]
        [InlineData(L.InterfaceName, "Insteon", "Kitchen")]
        [InlineData(L.DeviceType, "Meter", "LampEnergy")]
        [InlineData(L.ParentName, "Lamp", "LampPower,LampEnergy")]
        [InlineData(L.ChildDeviceType, "Meter", "Lamp")]
        [InlineData(L.SiblingDeviceType, "Meter", "LampPower")]
        [InlineData(L.OtherTagsByNotes, "Climate", "Sensor")]
        [InlineData(L.OtherTags, "Lights", "Kitchen")]
        [InlineData(L.OtherTagsByRules, "Lights", "")]
        public void Rules_MatchEachLocation(L location, string criteria, string expected)
        {
            // Exact matches against each field. The full name "Bedroom Temperature" is the
            // Sensor's location then its name. Lamp is the parent of the Power and Energy
            // children. "Meter" as child type selects Lamp, and as sibling type selects only Lamp
            // Power, because Lamp Energy does not count as its own sibling. Lights comes only from
            // a note, so OtherTagsByRules finds nothing.
            Assert.Equal(this.Refs(expected), this.Tagged(new[] { R(location, M.Exact, criteria) }));
        }

        [Fact]
        public void Rules_CombineWithNotAndOrAndSkipExcludedAndInvalid()
        {
            // A negated rule selects every device that the plain rule would not: everything except
            // the three Lamp devices.
            Assert.Equal(this.Refs("Kitchen,Sensor"), this.Tagged(new[] { R(L.Name, M.StartsWith, "Lamp", true) }));
            // Rules in one set are ANDed. All four Ground devices pass the first rule, but only
            // Kitchen Light contains "Light".
            Assert.Equal(this.Refs("Kitchen"), this.Tagged(new[] { R(L.Location2, M.Exact, "Ground"), R(L.Name, M.Contains, "Light") }));
            // Separate sets are ORed, so each exact name adds its device.
            Assert.Equal(this.Refs("Lamp,Sensor"), this.Tagged(new[] { R(L.Name, M.Exact, "Lamp") }, new[] { R(L.Name, M.Exact, "Temperature") }));
            // The rule with an unknown location and the rule with blank criteria do not stop the
            // set from matching, so only the name rule decides.
            Assert.Equal(this.Refs("Sensor"), this.Tagged(new[] { R(L.Name, M.Exact, "Temperature"), R(L.Unknown, M.Exact, "x"), R(L.Name, M.Exact, " ") }));
            // The only rule has an unknown match type. Negating it still selects nothing.
            Assert.Empty(this.Tagged(new[] { R(L.Name, M.Unknown, "Lamp", true) }));

            var rules = new TagRules();
            rules.AllRules["Excluded"] = new List<IList<TagRule>> { new List<TagRule> { R(L.Location2, M.Exact, "Ground") } };
            rules.AllRules["Derived"] = new List<IList<TagRule>> { new List<TagRule> { R(L.OtherTagsByRules, M.Exact, "Excluded") } };
            // this.plugin was started by the Tagged calls above, so these rules replace T's rules
            // on the same plug-in.
            this.plugin.Rules = rules;
            // All four Ground devices match, but Kitchen Light's "#!Excluded" note keeps it out of
            // Excluded.
            Assert.Equal(this.Refs("Lamp,LampPower,LampEnergy"), this.plugin.DeviceInfoCache.GetDevicesForTag("Excluded").OrderBy(d => d));
            // A rule on OtherTagsByRules sees the tag that another rule assigned, and gets the
            // same three devices.
            Assert.Equal(this.Refs("Lamp,LampPower,LampEnergy"), this.plugin.DeviceInfoCache.GetDevicesForTag("Derived").OrderBy(d => d));
        }

        private int[] Refs(string names)
        {
            var refs = new Dictionary<string, int> { ["Lamp"] = this.Lamp, ["LampPower"] = this.LampPower, ["LampEnergy"] = this.LampEnergy, ["Kitchen"] = this.Kitchen, ["Sensor"] = this.Sensor };
            // Splitting "" gives one empty entry, which the filter drops, so an empty string
            // yields an empty array, as the theories expect.
            return names.Split(',').Where(n => n != "").Select(n => refs[n]).OrderBy(r => r).ToArray();
        }

        [Fact]
        public void TagRules_SaveThenLoadThroughThePluginsIni()
        {
            var plugin = this.Start();
            var rules = new TagRules();
            rules.AllRules["Lights"] = new List<IList<TagRule>>
            {
                new List<TagRule> { R(L.Name, M.Contains, "a,b"), R(L.Location1, M.Exact, "Kitchen", true) },
                new List<TagRule> { R(L.ParentName, M.Wildcard, "L*") }
            };
            rules.AllRules["Empty"] = new List<IList<TagRule>>();
            rules.AllRules["Porch"] = new List<IList<TagRule>> { new List<TagRule>(), new List<TagRule> { R(L.Name, M.Exact, "Lamp") } };
            // Writes the rules into the plug-in's INI file. The lines below add entries with
            // malformed keys, an invalid tag name or an unknown location; the assertions show that
            // none of them reaches the loaded rules.
            rules.Save(plugin);
            this.Host.SaveINISetting("Tags", "Tag9", "bad name", plugin.IniFileName());
            this.Host.SaveINISetting("Rules", "Tag9_Rule_1_1", "Name,Exact,False,x", plugin.IniFileName());
            this.Host.SaveINISetting("Rules", "Tag1_Rule_1_x", "Name,Exact,False,x", plugin.IniFileName());
            this.Host.SaveINISetting("Rules", "Tag1_Rule_4_1", "Name,Exact,False,x", plugin.IniFileName());
            this.Host.SaveINISetting("Rules", "Tag1_Rule_1_2x", "Nowhere,Exact,False,x", plugin.IniFileName());

            var loaded = new TagRules();
            // Loads with the same "#" prefix that TestPlugin uses.
            loaded.Load(plugin, "#");

            // Empty has no sets and is dropped.
            Assert.Equal(new[] { "Lights", "Porch" }, loaded.AllRules.Keys);
            // Porch's empty first set is dropped, so exactly one set remains.
            Assert.Equal(new[] { "Name,Exact,False,Lamp" }, loaded.RulesForTag("Porch").Single().Select(r => r.ToIniString()));
            // The criteria "a,b" survives because it is the last field of the INI string. The
            // lookup with "lights" shows that tag lookup ignores case.
            Assert.Equal(new[] { "Name,Contains,False,a,b", "Location1,Exact,True,Kitchen" }, loaded.RulesForTag("lights")[0].Select(r => r.ToIniString()));
            Assert.Equal(new[] { "ParentName,Wildcard,False,L*" }, loaded.RulesForTag("Lights")[1].Select(r => r.ToIniString()));
            Assert.Null(loaded.RulesForTag("Empty"));
            // "maybe" is not a boolean, so the rule is invalid.
            Assert.False(new TagRule("Name,Exact,maybe,x").IsValid);
        }

        [Theory]
        [InlineData("Lights", true)]
        [InlineData("9th_floor", true)]
        [InlineData("#Lights", false)]
        [InlineData("!Lights", false)]
        [InlineData("_Lights", false)]
        [InlineData("Two words", false)]
        [InlineData("a:b", false)]
        [InlineData("a|b", false)]
        [InlineData("a,b", false)]
        [InlineData(" ", false)]
        public void IsValidTagName_Rules(string tag, bool valid)
        {
            // The plug-in is never started, so name checks need no host. A leading digit and an
            // inner underscore are accepted. A leading "#", "!" or "_", spaces, ":", "|" and ","
            // are rejected.
            Assert.Equal(valid, new TestPlugin("x").IsValidTagName("#", tag));
        }

        [Fact]
        public void VirtualDevices_GetTheirTagsStatusPairs()
        {
            var plugin = new TestPlugin(NewName());
            // Added before start with the plug-in as its interface and the tag name as its
            // address, so the plug-in sees it as the virtual device for Lights.
            int virtualRef = this.Host.AddDevice(new DeviceClass { Name = "All Lights", Interface = plugin.Name, Address = "Lights" });
            this.Start(plugin);
            var cache = plugin.DeviceInfoCache;
            Assert.Equal(new[] { virtualRef }, cache.GetVirtualDevicesForTag("Lights"));

            // Copies control pairs from tagged devices onto virtual devices; Lights holds only
            // Kitchen Light.
            cache.ApplyControlsToVirtualDevices();

            // Single pairs show their value and ranges show their start, so Kitchen Light's 1 to 3
            // range shows as "Dim 1%".
            Assert.Equal(new[] { "Off", "On", "Dim 1%" }, this.Host.DeviceVSP_GetAllStatus(virtualRef).Select(p => p.GetPairString(p.PairType == VSVGPairType.SingleValue ? p.Value : p.RangeStart, "", null)));
            cache.SetVirtualDeviceEnabledForTag("Climate", true);
            // Enabling a tag that has no device yet is expected to report -1 for it.
            Assert.Equal(new[] { -1 }, cache.GetVirtualDevicesForTag("Climate"));
            cache.SetVirtualDeviceEnabledForTag("Climate", false);
            Assert.Empty(cache.GetVirtualDevicesForTag("Climate"));
            int climateRef = this.Host.AddDevice(new DeviceClass { Name = "All Climate", Interface = plugin.Name, Address = "Climate" });
            // A device with address "Climate" is reported after being added, even though Climate
            // was just disabled.
            Assert.Equal(new[] { climateRef }, cache.GetVirtualDevicesForTag("Climate"));
            Assert.Empty(cache.GetVirtualDevicesForTag("Nothing"));
        }
    }
}
