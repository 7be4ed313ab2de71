/*
 * Poll kinds with fixed, non-consecutive codes 1, 2, 7 and 16.
 */
namespace SellaNex
{
    public enum PollType
    {
        CONFIGURATION = 1,
        GLOBAL_UPDATE = 2,
        STATUS_UPDATE = 7,
        FIRE_OBJECT_UPDATE = 16
    }

}
