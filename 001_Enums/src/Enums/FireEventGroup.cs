namespace SellaNex
{
    /// <summary>
    /// LEGACY - DO NOT USE. See Data.WSDataCategory for a full list of event categories populated by web-services.
    /// </summary>
    public enum FireEventGroup
    {
        /// <summary>
        /// Kept for legacy use only; ALL = -1 selects every group.
        /// </summary>
        ALL = -1,
        ALARM = 0,
        FAULT = 1,
        INFO = 2,
        SUPERVISORY = 3,
        TEST = 4,
        DISABLE = 5,
        GAS = 6,
        EARLYWARNING = 7,
        GENERIC = 8
    }

}
