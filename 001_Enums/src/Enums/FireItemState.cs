/*
 * Item states numbered consecutively from 0 to 17, with UNDEFINED set apart at 255, so casts from
 * values 18 to 254 give unnamed states.
 */
namespace SellaNex
{
    public enum FireItemState
    {
        STANDBY = 0,
        OUTPUT_ON = 1,
        TEST = 2,
        BYPASSED = 3,
        FAULT = 4,
        EARLY_WARNING = 5,
        PRE_ALARM = 6,
        ALARM = 7,
        EXT_EXTERNAL_STOP = 8,
        EXT_MANUAL_STOP = 9,
        EXT_MANUAL_BYPASSED = 10,
        EXT_AUTO_BYPASSED = 11,
        PRE_EXTINGUISH = 12,
        EXTINGUISH = 13,
        NIGHT = 14,
        SUPERVISED = 15,
        READY = 16,
        EXPIRED = 17,
        UNDEFINED = 255
    }

}
