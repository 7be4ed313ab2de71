/*
 * Event type codes running consecutively from 256 to 260.
 */
namespace SellaNex
{
    public enum EventType
    {
        CUSTOM=256,
        TRAINING=257,
        NONCOMPLIANCE=258,
        EVACUATIONTEST=259,
        CLOUDMAINTENANCE=260
    }
}
