/*
 * Status stages numbered 0 to 40 in ascending steps of ten.
 */
namespace AlbeRix
{
    public enum ReadDevicesStatusEnum
    {
        None = 0,
        EnumeratingDevices = 10,
        EnumerationComplete = 20,
        LoadingControls = 30,
        LoadingControlsComplete = 40
    }
}
