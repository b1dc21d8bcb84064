/*
 * Combinable bit flags, so TriggerAdded | ActionRemoved equals 0x9.
 */
namespace AlbeRix
{
    [System.Flags]
    public enum EventChange
    {
        None = 0x00000000,

        TriggerAdded = 0x00000001,
        TriggerRemoved = 0x00000002,

        ActionAdded = 0x00000004,
        ActionRemoved = 0x00000008,

        Unknown = 0x10000000
    }
}
