/*
 * Numeric event classes; ALL is -1, apart from the class values 0 to 4.
 */
namespace SellaNex
{
    public enum EventClass
    {
        ALL=-1,
        MISC=0,
        ALARMS_SABOTAGE=1,
        FAULTS=2,
        CALENDAR=3,
        CLOUD=4
    }
}
