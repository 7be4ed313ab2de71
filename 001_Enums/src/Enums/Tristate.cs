/*
 * Three-valued flag: UNDEFINED is -1, while FALSE 0 and TRUE 1 match integer booleans.
 */
namespace SellaNex
{
    public enum Tristate
    {
        UNDEFINED = -1,
        FALSE = 0,
        TRUE = 1
    }

}
