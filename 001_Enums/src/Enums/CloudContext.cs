namespace SellaNex
{
    /// <summary>
    ///  Context (system type) the current installation is configured for.
    /// </summary>
    public enum CloudContext
    {
        /// <summary>
        /// The current installation is an intrusion system.
        /// </summary>
        INTRUSION,
        /// <summary>
        /// The current installation is a fire system.
        /// </summary>
        FIRE
    }

}
