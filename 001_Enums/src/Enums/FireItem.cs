/*
 * Item kinds numbered 128 to 140 plus two outliers; POINT and CONTROLLER share 132, so a value of
 * 132 matches both names in any comparison.
 */
namespace SellaNex
{
    public enum FireItem
    {
        WHOLE_MODBUS=-1,
        TIMER = 128,
        ZONE = 129,
        GROUP = 130,
        LOOP = 131,
        POINT = 132,
        CONTROLLER = 132,
        IFM4IO = 133,
        IFM4R = 134,
        PSU = 135,
        IFM16IO = 136,
        PANEL = 137,
        DIALER = 138,
        EXTINCTION = 139,
        InventoryItem = 140,
        UNDEFINED = 255
    }

}
