/*
 * Serializable enum in which Both equals 3, numerically Rule | Device.
 */
using System;

namespace AlbeRix
{
    [Serializable]
    public enum TagTypeEnum
    {
        All = 0,
        Rule = 1,
        Device = 2,
        Both = 3
    }
}
