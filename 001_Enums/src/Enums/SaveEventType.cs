namespace SellaNex
{
    // These enums are needed for the SaveComment routine

    public enum SaveEventType
    {
        /// <summary>
        /// Explicit, non-contiguous codes; keep each number as it is when editing.
        /// </summary>
        SILENCE_SIREN = 214,
        RELEASE_SIREN = 215,
        RESET = 231,
        SILENCE_BUZZER = 234
    }

}
