/*
 * Bit flags with one distinct bit per named value, so several values combine with |. For example,
 * Name | Tags gives 0x1001, and None (0) is the empty set.
 */
using System;

namespace AlbeRix
{
    [Flags]
    public enum DeviceChange
    {
        None = 0x00000000,

        Name = 0x00000001,
        Location1 = 0x00000002,
        Location2 = 0x00000004,
        Interface = 0x00000008,
        Address = 0x00000010,
        DeviceTypeString = 0x00000020,
        DeviceType = 0x00000040,
        CanDim = 0x00000080,
        Misc = 0x00000100,

        Relationships = 0x00000200,
        AssociatedDevices = 0x00000400,

        UserNote = 0x00000800,
        Tags = 0x00001000,
        ExcludedTags = 0x00002000,

        VirtualDevice = 0x00004000,
        Controls = 0x00008000,
        StatusSupport = 0x00010000,
        AdditonalDisplayData = 0x00020000,
        Ref = 0x00040000,
        Image = 0x00080000,
        ImageLarge = 0x00100000,

        Unknown = 0x10000000
    }
}
