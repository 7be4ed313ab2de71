/*
 * Command values whose meaning depends on the object, so numbers repeat across groups. Call values
 * are bit flags, ALARM 1, FAULT 2, INFO 4, and combinations are their OR: CALL_ALARMINFO 5 = 1 |
 * 4, CALL_ALL 7.
 */
namespace SellaNex
{
    public enum FireObjectValue
    {
        // IntrusionZone-related
        EXCLUDE = 1,
        INCLUDE = 0,
        // FireTimer-related
        INACTIVATE = 0, 
        ACTIVATE = 1, 
        FORCE_INACTIVE = 2, 
        FORCE_ACTIVE_UPTOEQ = 3, 
        FORCE_INACTIVE_UPTOEQ = 4,
        START_TEST = 1,
        END_TEST = 2,
        // FirePoint-related
        PATTERN_1 = 1,
        PATTERN_2 = 2,
        PATTERN_3 = 3,
        RELEASE = 15,
        // FireCall-related
        CALL_ALARM = 1,
        CALL_FAULT = 2,
        CALL_INFO = 4,
        CALL_ALARMFAULT = 3,
        CALL_FAULTINFO = 6,
        CALL_ALARMINFO = 5,
        CALL_ALL = 7
    }

}
