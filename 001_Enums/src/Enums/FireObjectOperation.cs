/*
 * Operation codes grouped by object in the comments below; codes repeat across groups, with 0
 * meaning EXCLUSION, STOP_CALLS or EXTINCTION, so a code is read together with its object.
 */
namespace SellaNex
{
    public enum FireObjectOperation
    {
        // IntrusionZone-related
        EXCLUSION = 0,
        // FireTimer-related
        ACTIVATION = 1,
        TEST = 1,
        // FirePoint-related
        LED_ACTIVATION = 2,
        PARENT_ZONE_EXCLUSION = 3,
        // FireCall-related
        STOP_CALLS = 0,
        CALLS_EXCLUSION = 1,
        // FireExtinctionAction-related
        EXTINCTION = 0,
        EXTINCTION_AUTO = 1,
        EXTINCTION_MANUAL = 2,
        EXTIONCTION_STOP_VALVE = 3
    }

}
