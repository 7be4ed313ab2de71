/*
 * Point kinds in two numbered runs, 0 to 6 and 20 to 29, with UNDEFINED at 255; values between the
 * runs have no name.
 */
namespace SellaNex
{
    public enum PointType
    {
        GENERIC = 0,
        SENSOR = 1,
        INPUT_MODULE = 2,
        OUTPUT_MODULE = 3,
        IO_MODULE = 4,
        SIREN = 5,
        BUTTON = 6,
        INPUT = 20,
        OUTPUT = 21,
        SENSOR_IO = 22,
        LAMP = 23,
        GAS_DETECTOR = 24,
        PSU = 25,
        MIMIC = 26,
        HUSH_BUTTON = 27,
        DP_ASD = 28,
        MULTI_DETECTOR = 29,
        UNDEFINED=255
    }

}
