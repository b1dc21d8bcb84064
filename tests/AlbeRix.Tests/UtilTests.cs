/*
 * Tests the utility layer: id packing, serialization and cloning, log filtering by level,
 * exception files, number extraction from status text, a keyed cache, key building, hashes and hex
 * strings, call timing, a bounded text region and small comparers. UtilitiesTests uses the host
 * fixture because logging goes through the host's log. SmallPartsTests needs no host and checks
 * each type on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeRix.Debugging;
using AlbeRix.Html;
using AlbeRix.Util;
using HomeSeerAPI;
using Xunit;

namespace AlbeRix.Tests
{
    /// <summary>
    /// Derives from HostTestBase so that logs written by registered plug-ins appear in Host.Log.
    /// </summary>
    public class UtilitiesTests : HostTestBase
    {
        [Theory]
        [InlineData(5, 7)]
        [InlineData(-1, -2)]
        [InlineData(int.MaxValue, int.MinValue)]
        public void UniqueId_RoundTrips(int left, int right)
        {
            // Extreme values must survive too, so the two ints must not overlap when packed.
            Utilities.ElementsFromId(Utilities.MakeUniqueId(left, right), out int backLeft, out int backRight);
            Assert.Equal((left, right), (backLeft, backRight));
            // The strTrigActInfo overload packs evRef as the first value and UID as the second.
            Assert.Equal(Utilities.MakeUniqueId(left, right), Utilities.MakeUniqueId(new IPlugInAPI.strTrigActInfo { evRef = left, UID = right }));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Serialize_RoundTripsAndDeepCloneCopies(bool gzip)
        {
            // Never started; it only serves as the plug-in argument to the serializers.
            var plugin = new TestPlugin("x");
            var rules = new TagRules();
            rules.AllRules["Lights"] = new List<IList<TagRule>> { new List<TagRule> { new TagRule("a,b", TagRuleMatchLocation.Name, TagRuleMatchType.Contains, true) } };

            byte[] data = Utilities.Serialize(plugin, rules, gzip);
            var back = Utilities.Deserialize<TagRules>(plugin, data, gzip);
            // Only the written bytes: the formatter's closing record, or gzip's trailer holding the plain length.
            if (gzip)
                Assert.Equal(Utilities.Serialize(plugin, rules).Length, BitConverter.ToInt32(data, data.Length - 4));
            else
                Assert.Equal(0x0B, data[data.Length - 1]);
            // Clones without a plug-in argument.
            var clone = Utilities.DeepClone(rules);

            // The lookup with "LIGHTS" checks that the deserialized rules still find tags
            // regardless of case.
            Assert.Equal("Name,Contains,True,a,b", back.RulesForTag("LIGHTS")[0][0].ToIniString());
            // The clone holds new rule objects, not the originals.
            Assert.NotSame(rules.RulesForTag("Lights")[0][0], clone.RulesForTag("lights")[0][0]);
            Assert.Equal("Name,Contains,True,a,b", clone.RulesForTag("Lights")[0][0].ToIniString());
            // Null or garbage input yields null instead of throwing.
            Assert.Null(Utilities.Deserialize<TagRules>(plugin, null));
            Assert.Null(Utilities.Deserialize<TagRules>(plugin, new byte[] { 1, 2, 3 }));
        }

        [Theory]
        [InlineData(AlbeRixPluginBase.LogLevels.Debug, "Debug,Info,Warning,Error")]
        [InlineData(AlbeRixPluginBase.LogLevels.Inherit, "Info,Warning,Error")]
        [InlineData(AlbeRixPluginBase.LogLevels.Warning, "Warning,Error")]
        [InlineData(AlbeRixPluginBase.LogLevels.NoLogging, "")]
        public void Logs_AreWrittenFromThePluginsLevelUp(AlbeRixPluginBase.LogLevels level, string written)
        {
            // Registered but not started, so only the log level decides what reaches Host.Log.
            var plugin = this.Register(new TestPlugin("Log Plugin") { LogLevel = level });
            Utilities.WriteDebugLog(plugin, "d{0}", 1);
            // An Inherit argument follows the plug-in's level. At plug-in level Inherit behaves
            // like Info, since Info, Warning and Error are written.
            Utilities.WriteInfoLog(plugin, AlbeRixPluginBase.LogLevels.Inherit, "i{0}", 2);
            Utilities.WriteWarningLog(plugin, "w{0}", 3);
            Utilities.WriteErrorLog(plugin, "e{0}", 4);
            // Info lines have no level word after the plug-in name; the other levels add one.
            var expected = new Dictionary<string, string> { ["Debug"] = "Log Plugin Debug: d1", ["Info"] = "Log Plugin: i2", ["Warning"] = "Log Plugin Warning: w3", ["Error"] = "Log Plugin Error: e4" };
            Assert.Equal(written.Split(',').Where(w => w != "").Select(w => expected[w]), this.Host.Log);
        }

        [Fact]
        public void WriteExceptionLog_LogsAndAppendsToTheExceptionFile()
        {
            // Even at the Exceptions level, an exception produces an Error line in the host log.
            var plugin = this.Register(new TestPlugin("Failing Plugin") { LogLevel = AlbeRixPluginBase.LogLevels.Exceptions });
            // The file is named from the plug-in name without spaces. Deleting it first and after
            // keeps its content from this call only.
            File.Delete("FailingPluginException.txt");
            Utilities.WriteExceptionLog(plugin, new InvalidOperationException("boom"), "while {0}", "testing");

            Assert.Equal(new[] { "Failing Plugin Error: while testing" }, this.Host.Log);
            Assert.Contains("boom", File.ReadAllText("FailingPluginException.txt"));
            File.Delete("FailingPluginException.txt");
        }

        [Theory]
        [InlineData("Dim 25%", true, 4, 5, 25, false)]
        [InlineData("42", true, 0, 1, 42, true)]
        [InlineData("Level -5", true, 6, 7, -5, false)]
        [InlineData("Off", false, 0, -1, 0, false)]
        public void StringContainsNumber_FindsTheLastNumber(string input, bool found, int start, int end, int number, bool onlyNumeric)
        {
            // Start and end are inclusive character indexes. In "Level -5" the minus sign at index
            // 6 belongs to the number, which ends at 7. "Off" has no number and gives end -1.
            // onlyNumeric is true only when the whole string is the number, as with "42".
            Assert.Equal(found, Utilities.StringContainsNumber(input, out int numericStart, out int numericEnd, out int extracted, out bool only));
            Assert.Equal((start, end, number, onlyNumeric), (numericStart, numericEnd, extracted, only));
            Assert.Equal("", Utilities.SafeString(null));
        }
    }

    /// <summary>
    /// Plain unit tests with no host.
    /// </summary>
    public class SmallPartsTests
    {
        [Fact]
        public void ObjectCache_ServesMatchingChangeIndexWithinLifespan()
        {
            // With these arguments, entries expire by the time the 1.1 s sleep ends, and the
            // oldest entries are gone after four puts.
            var cache = new ObjectCache<string>(2, 1);
            // Put returns the stored value.
            Assert.Equal("a", cache.Put("k", 1, "a"));
            Assert.True(cache.Get("k", 1, out string value));
            Assert.Equal("a", value);
            Assert.False(cache.Get("k", 2, out value));
            // After a Get with another change index, the entry is gone even for its own index.
            Assert.False(cache.Get("k", 1, out value));

            cache.Put("k", 1, "a");
            System.Threading.Thread.Sleep(1100);
            Assert.False(cache.Get("k", 1, out value));

            cache.Put("a", 1, "1");
            cache.Put("b", 1, "2");
            cache.Put("c", 1, "3");
            cache.Put("d", 1, "4");
            // "a" was put first of the four and is no longer there.
            Assert.False(cache.Get("a", 1, out value));
            Assert.True(cache.Get("d", 1, out value));
            cache.Clear();
            Assert.False(cache.Get("d", 1, out value));
        }

        [Fact]
        public void BuildKey_TagsEachValueWithItsType()
        {
            // Each value is prefixed with a type code, and null becomes "*".
            Assert.Equal("[S:a,I32:5,*]", ObjectCacheUtilities.BuildKey("a", 5, null));
            Assert.Equal("[B:True,I16:1,I64:2,S:5]", new ObjectCache<int>().BuildKey(true, (short)1, 2L, "5"));
            // Lists become "E:" with items joined by "|", and dictionaries become "KV:" with
            // key=value entries. A double gets the generic "O:" code.
            Assert.Equal("[E:[I32:1]|[I32:2],KV:x=[S:y]]", ObjectCacheUtilities.BuildKey(new List<int> { 1, 2 }, new Dictionary<string, string> { ["x"] = "y" }));
            Assert.Equal("[O:1.5]", ObjectCacheUtilities.BuildKey(1.5));
        }

        [Fact]
        public void Hashes_And_HexStrings()
        {
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Sha1Utils.SHA1HashStringForUTF8String("abc"));
            Assert.Equal(20, Sha1Utils.SHA1HashBytesForUTF8String("abc").Length);
            // Each byte becomes two lower-case hex digits.
            Assert.Equal("0aff10", Sha1Utils.HexStringFromBytes(new byte[] { 10, 255, 16 }));
            Assert.Equal("0aff10", HexStrings.BytesToHexString(new byte[] { 10, 255, 16 }));
            Assert.Equal("0a:ff:10", HexStrings.BytesToHexString(new byte[] { 10, 255, 16 }, ':'));
            Assert.Equal("", HexStrings.BytesToHexString(new byte[0], ':'));
            // Mixed case is accepted, and the unpaired last digit of the 7-character input is
            // dropped, leaving 3 bytes.
            Assert.Equal(new byte[] { 10, 255, 16 }, HexStrings.HexStringToByteArray("0AfF10f"));
        }

        [Fact]
        public void CallTimes_CountCallsPerEventAndFunction()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // PrintTimings writes to the console, so output is captured here and restored in the
            // finally block even if a call throws.
            Console.SetOut(output);
            try
            {
                using (CallTimes.Time("Svc", "HSEvent", new object[] { "VALUE_CHANGE" })) { }
                using (CallTimes.Time("Svc", "HSEvent", new object[] { "VALUE_CHANGE" })) { }
                using (CallTimes.Time("Svc", "PluginFunction", new object[] { "Tags", "Get" })) { }
                CallTimes.Times.PrintTimings();
            }
            finally
            {
                Console.SetOut(console);
            }

            // Calls are counted per service, function and arguments; the two VALUE_CHANGE calls
            // share one entry.
            Assert.Contains(".Svc.HSEvent:VALUE_CHANGE Total Calls: 2 ", output.ToString());
            Assert.Contains(".Svc.PluginFunction:Tags,Get Total Calls: 1 ", output.ToString());
        }

        [Fact]
        public void ScrollingRegion_KeepsTheNewestLines()
        {
            // Keeps the two newest lines, each followed by "|".
            var region = new ScrollingRegionText(2, "|");
            region.Append("a");
            region.Append("b");
            region.Append("c");
            Assert.True(region.HasChanged);
            Assert.Equal("b|c|", region.GetTextAndResetHasChanged());
            Assert.False(region.HasChanged);
            // Expire returns how many lines are left: 2 when none is older than a minute, 0 when a
            // negative age removes them all.
            Assert.Equal(2, region.Expire(TimeSpan.FromMinutes(1)));
            Assert.Equal(0, region.Expire(TimeSpan.FromTicks(-1)));
            Assert.True(region.HasChanged);
            region.Append("d");
            region.Reset();
            Assert.Equal("", region.GetTextAndResetHasChanged());
        }

        [Fact]
        public void Pairs_OrderByNameAndReverse()
        {
            var pairs = new List<Pair> { new Pair { Name = "c" }, new Pair { Name = "a" }, new Pair { Name = "B" } };
            // The default comparer ignores case.
            pairs.Sort(new PairComparer());
            Assert.Equal(new[] { "a", "B", "c" }, pairs.Select(p => p.Name));
            pairs.Sort(new PairComparer(StringComparison.Ordinal));
            // Ordinal order puts "B" before "a" because upper-case letters have lower code points.
            Assert.Equal(new[] { "B", "a", "c" }, pairs.Select(p => p.Name));

            Assert.Equal(new KeyValuePair<int, string>(1, "a"), new KeyValuePair<string, int>("a", 1).Reverse());
            var list = new List<int>();
            // Wrap returns the object itself for an interface it implements, and null for one it
            // does not.
            Assert.Same(list, InterfaceProfiler<List<int>>.Wrap<IList<int>>(list));
            Assert.Null(InterfaceProfiler<List<int>>.Wrap<IDisposable>(list));
        }
    }
}
