namespace AlbeRix
{
    /// <summary>
    /// An enumeration designed to be used with AlbeRix.TagRule, which specifies
    /// the location of the value associated with a device which is to be matched.
    /// </summary>
    public enum TagRuleMatchLocation
    {
        /// <summary>
        /// The thousands digit gives the relative: none, 2 parent, 4 child or 6 sibling. The last
        /// three digits give the property, so ParentName (2200) is Name (200) plus 2000.
        /// </summary>
        Unknown = 0,
        FullName = 100,
        Name = 200,
        Location1 = 300,
        Location2 = 400,
        InterfaceName = 500,
        DeviceType = 600,
        OtherTags = 700,
        OtherTagsByNotes = 800,
        OtherTagsByRules = 900,
        ParentFullName = 2100,
        ParentName = 2200,
        ParentLocation1 = 2300,
        ParentLocation2 = 2400,
        ParentInterfaceName = 2500,
        ParentDeviceType = 2600,
        ParentOtherTags = 2700,
        ParentOtherTagsByNotes = 2800,
        ParentOtherTagsByRules = 2900,
        ChildFullName = 4100,
        ChildName = 4200,
        ChildLocation1 = 4300,
        ChildLocation2 = 4400,
        ChildInterfaceName = 4500,
        ChildDeviceType = 4600,
        ChildOtherTags = 4700,
        ChildOtherTagsByNotes = 4800,
        ChildOtherTagsByRules = 4900,
        SiblingFullName = 6100,
        SiblingName = 6200,
        SiblingLocation1 = 6300,
        SiblingLocation2 = 6400,
        SiblingInterfaceName = 6500,
        SiblingDeviceType = 6600,
        SiblingOtherTags = 6700,
        SiblingOtherTagsByNotes = 6800,
        SiblingOtherTagsByRules = 6900
    }
}
