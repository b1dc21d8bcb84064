/*
 * Supplies the current time through an interface, so implementations can vary.
 */
using System;

namespace AlbeRix.Util
{
    public interface IDateTimeProvider
    {
        DateTime Now { get; }
    }
}
