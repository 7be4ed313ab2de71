/*
 * INPUT_OUTPUT is 3, the bitwise OR of INPUT 1 and OUTPUT 2.
 */
namespace SellaNex
{
    public enum PointIOType
    {
        NONE = 0,
        INPUT = 1,
        OUTPUT = 2,
        INPUT_OUTPUT = 3
    }
}
