/*
 * Two read modes; PreRead is 0, so it is the default.
 */
namespace AlbeRix
{
    public enum ReadDevicesEnum
    {
        PreRead = 0,
        OnDemmand = 1
    }
}
