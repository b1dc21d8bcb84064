/*
 * Holds one match rule: its criteria text, where to match it, how to match it, and a Not flag. A
 * rule round-trips through a comma-separated ini string in the order location, type, not,
 * criteria. Criteria comes last and the split is limited to four parts, so the criteria may
 * contain commas. IsValid reports whether a rule, including one read from a malformed string, has
 * usable values.
 */
using System;
using System.Text;

namespace AlbeRix
{
    /// <summary>
    /// A rule to match against device tags (Location2, Location3, Name, or Misc) 
    /// </summary>
    [Serializable]
    public class TagRule : ICloneable
    {
        public TagRule(string criteria, TagRuleMatchLocation matchLocation, TagRuleMatchType matchType, bool not)
        {
            this.Criteria = criteria;
            this.MatchLocation = matchLocation;
            this.MatchType = matchType;
            this.Not = not;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The type name runs straight into the criteria with no separator, and a ':' also
            // follows the last field.
            sb.Append(GetType().ToString());
            sb.Append(Criteria).Append(':');
            sb.Append(MatchLocation).Append(':');
            sb.Append(MatchType).Append(':');
            sb.Append(Not).Append(':');
            return sb.ToString();
        }

        /// <summary>
        /// Parsing stops at the first bad field and keeps the fields already set; everything after
        /// that keeps its default, and a null Criteria then makes IsValid false.
        /// </summary>
        public TagRule(string iniData)
        {
            this.FromIniString(iniData);
        }

        public string Criteria { get; set; }
        public TagRuleMatchLocation MatchLocation { get; set; }
        public TagRuleMatchType MatchType { get; set; }
        public bool Not { get; set; }

        public object Clone()
        {
            // Every property is a string, enum or bool, so the shallow copy can be changed without
            // affecting the source.
            return this.MemberwiseClone();
        }

        public bool IsValid
        {
            get {
                if (string.IsNullOrWhiteSpace(Criteria))
                {
                    return false;
                }

                if (MatchLocation == TagRuleMatchLocation.Unknown)
                {
                    return false;
                }

                if (MatchType == TagRuleMatchType.Unknown)
                {
                    return false;
                }

                return true;
            }
        }

        private void FromIniString(string iniData)
        {
            char[] delimiters = { ',' };
            // With a limit of four, "1,2,true,a,b" gives criteria "a,b". Enum.TryParse also
            // accepts numeric text, and bool.TryParse ignores case.
            string[] parts = iniData.Split(delimiters, 4);
            if (parts.Length != 4)
            {
                return;
            }

            if (!Enum.TryParse(parts[0], out TagRuleMatchLocation matchLocation))
            {
                return;
            }
            MatchLocation = matchLocation;

            if (!Enum.TryParse(parts[1], out TagRuleMatchType matchType))
            {
                return;
            }
            MatchType = matchType;

            if(!bool.TryParse(parts[2], out bool not))
            {
                return;
            }
            Not = not;
            Criteria = parts[3];
        }

        /// <summary>
        /// This is the inverse of FromIniString. A null Criteria appends nothing, which leaves an
        /// empty last field that IsValid rejects on reload.
        /// </summary>
        public string ToIniString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(MatchLocation.ToString());
            sb.Append(',');
            sb.Append(MatchType.ToString());
            sb.Append(',');
            sb.Append(Not.ToString());
            sb.Append(',');
            sb.Append(Criteria);
            return sb.ToString();
        }
    }
}
