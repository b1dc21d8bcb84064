namespace AlbeRix
{
    /// <summary>
    /// An enumeration designed to be used with AlbeRix.TagRule, which specifies the
    /// manner in which HS performs the string comparison on the specified device property
    /// value and the TagRule.Match value.
    /// </summary>
    public enum TagRuleMatchType
    {
        /// <summary>
        /// Values are spaced by 100.
        /// </summary>
        Unknown = 0,
        Exact = 100,
        Contains = 200,
        StartsWith = 300,
        EndsWith = 400,
        Wildcard = 500
    }
}
