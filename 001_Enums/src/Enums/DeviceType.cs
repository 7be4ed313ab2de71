namespace SellaNex
{
    /// <summary>
    /// Identifies the type of device from the distribution point of view.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// The device operating system is ANDROID, not necessarily a mobile device.
        /// </summary>
        ANDROID,
        /// <summary>
        /// The device operating system is iOS / macOS.
        /// </summary>
        IOS
    }

}
