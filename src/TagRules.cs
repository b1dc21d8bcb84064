using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeRix
{
    /// <summary>
    /// A container of tag rules.
    ///
    /// Every device tag has a list of rules that can be used to match a device.
    /// Each rule is OR'ed with the next rule.
    /// Each rule can also consist of a list of rules. Rules within a rule
    /// are AND'ed.
    /// 
    /// Example:
    /// Tag1
    /// {
    ///   Rule1 = "Location1 CONTAINS 'TEST'" <    - OR
    ///   Rule2 = "Location2 CONTAINS 'XYZ' AND Location2 CONTAINS 'ABC'"
    ///   }
    /// and in the "rules" dictionary
    /// [
    ///   Tag1 = [
    ///      [
    ///        Rule1
    ///      ],
    ///      [
    ///        Rule2,
    ///        Rule4
    ///      ]
    ///   ]
    /// ]
    ///
    ///
    /// </summary>
    [Serializable]
    public class TagRules
    {
        /// <summary>
        /// The outer list is OR'ed and each inner list is AND'ed. Load rebuilds the lists in
        /// position order from the 1-based indexes in the key names.
        /// </summary>
        protected Dictionary<string, IList<IList<TagRule>>> rules ;

        public TagRules()
        {
            // Tags are case-insensitive.
            this.rules = new Dictionary<string, IList<IList<TagRule>>>(StringComparer.OrdinalIgnoreCase);
        }

        public bool Modified { get; set; }

        public Dictionary<string, IList<IList<TagRule>>> AllRules
        {
            get {
                return this.rules;
            }
        }

        /// <summary>
        /// Returns a sequence of rules to match with.
        /// </summary>
        /// <param name="tag">The tag to retieve rules for. Case-insensitive.</param>
        /// <returns>IList&lt;IList&lt;TagRule&gt;&gt;</returns>
        public IList<IList<TagRule>> RulesForTag(string tag)
        {
            IList<IList<TagRule>> list = null;
            // If the tag has no rules this returns null, not an empty list.
            rules.TryGetValue(tag, out list);
            return list;
        }

        public void Save(AlbeRixPluginBase plugin)
        {
            // Both sections are cleared first so that tags or rules removed since the last save do
            // not survive in the file.
            plugin.HsApplication.ClearINISection("Tags", plugin.IniFileName());
            plugin.HsApplication.ClearINISection("Rules", plugin.IniFileName());

            int tagIndex = 1;
            foreach (KeyValuePair<string, IList<IList<TagRule>>> tagRules in rules)
            {
                if (string.IsNullOrWhiteSpace(tagRules.Key) || tagRules.Value == null)
                {
                    continue;
                }

                // The tag number moves forward even for a tag that ends up with no rules, so gaps
                // in the numbering are possible. The rule keys use the same number, which is how
                // Load pairs rules with tags.
                string tagKey = "Tag" + tagIndex;

                // Write the rules list.
                int validRuleCount = 0;
                int rulesListIndex = 1;
                
                foreach (var rulesList in tagRules.Value)
                {
                    // An empty list takes no number, so Load, which adds lists in order, still
                    // finds a place for the lists after it.
                    if (rulesList.Count == 0)
                    {
                        continue;
                    }

                    int rulesIndex = 1;
                    foreach(var rule in rulesList)
                    {
                        // Keys follow the form Tag{n}_Rule_{list}_{rule}, with both indexes
                        // starting at 1. Load splits on '_' into four parts, which depends on this
                        // exact layout.
                        plugin.HsApplication.SaveINISetting("Rules", tagKey + "_Rule_" + rulesListIndex + "_" + rulesIndex, rule.ToIniString(), plugin.IniFileName());
                        rulesIndex += 1;
                        validRuleCount += 1;
                    }
                    rulesListIndex += 1;
                }

                tagIndex += 1;

                // Write the tag.
                if(validRuleCount > 0)
                {
                    plugin.HsApplication.SaveINISetting("Tags", tagKey, tagRules.Key, plugin.IniFileName());
                }
            }
        }

        public void Load(AlbeRixPluginBase plugin, string tagPrefix)
        {
            char[] delimiters = { '=' };
            char[] delimiters2 = { '_' };
            string[] tagsFromIni = plugin.HsApplication.GetINISectionEx("Tags", plugin.IniFileName());
            Dictionary<string /*name*/, string /*tag*/> tags = new Dictionary<string, string>();
            foreach(string tagData in tagsFromIni)
            {
                string[] parts = tagData.Split(delimiters, 2);
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]))
                {
                    continue;
                }

                string tag = parts[1];
                if(plugin.IsValidTagName(tagPrefix, tag))
                {
                    // A tag key that appears twice in the section makes Add throw.
                    tags.Add(parts[0], tag);
                }
            }

            string[] rulesFromIni = plugin.HsApplication.GetINISectionEx("Rules", plugin.IniFileName());
            foreach(string ruleData in rulesFromIni)
            {
                string[] parts = ruleData.Split(delimiters, 2);
                if(parts.Length != 2)
                {
                    continue;
                }

                TagRule rule = new TagRule(parts[1]);
                if (!rule.IsValid)
                {
                    continue;
                }

                // Get the tag name and rule index
                string[] nameParts = parts[0].Split(delimiters2, 4); // Tag1_Rule_1_1
                if(nameParts.Length != 4)
                {
                    continue;
                }

                string tag;
                if(!tags.TryGetValue(nameParts[0], out tag))
                {
                    continue;
                }

                if(!plugin.IsValidTagName(tagPrefix, tag))
                {
                    continue;
                }
                
                if(!int.TryParse(nameParts[2], out int rulesListIndex))
                {
                    continue;
                }
                rulesListIndex -= 1;
                if(rulesListIndex < 0)
                {
                    continue;
                }

                if (!int.TryParse(nameParts[3], out int rulesIndex))
                {
                    continue;
                }
                rulesIndex -= 1;
                if (rulesIndex < 0)
                {
                    continue;
                }

                var list = CreateOrGetRulesList(tag);
                // An inner list is only created when its index equals the current count. If rules
                // arrive out of order, for example list 2 before list 1, the later list is
                // dropped, so loading depends on the INI section keeping its saved order.
                if (rulesListIndex > list.Count)
                {
                    continue;
                }

                IList<TagRule> ruleList;
                if(rulesListIndex == list.Count)
                {
                    ruleList = new List<TagRule>();
                    list.Add(ruleList);
                } else
                {
                    ruleList = list[rulesListIndex];
                }

                // The rule's own index is checked for range but not used to place it, so rules are
                // kept in the order they are read.
                ruleList.Add(rule);
            }                
        }

        private IList<IList<TagRule>> CreateOrGetRulesList(string tag)
        {
            IList<IList<TagRule>> list;
            if (!rules.TryGetValue(tag, out list))
            {
                // Create
                list = new List<IList<TagRule>>();
                rules.Add(tag, list);
            }
            return list;
        }


    }

}
