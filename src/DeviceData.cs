/*
 * Serializable base for device data whose IsValid always returns false.
 */
namespace AlbeRix {
    [System.Serializable()]
    public class DeviceData {

        public DeviceData(){}

        public virtual bool IsValid()
        {
            return false;
        }
    }

}
