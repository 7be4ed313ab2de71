namespace SellaNex
{
    /// <summary>
    /// Filter used for driving data downloading, i.e. what the application has to check and get for each device.
    /// </summary>
    [System.Flags]
    public enum FireDeviceFilter
    {
        /// <summary>
        /// Always download and get the basic device settings, including timezones and basic default classes.
        /// </summary>
        INFO_DEVICE = 0x0001,
        /// <summary>
        /// Download and get list of all the available panels inside the devices
        /// </summary>
        INFO_PANELS = 0x0002,
        /// <summary>
        /// Download and get list of all the available zones inside the devices and for every panel
        /// </summary>
        INFO_ZONES = 0x0004,
        /// <summary>
        /// Download and get list of all the available loops inside the devices and for every panel
        /// </summary>
        INFO_LOOPS = 0x0008,
        /// <summary>
        /// Download and get list of all the available points inside the devices and for every loop and panel
        /// </summary>
        INFO_POINTS = 0x0010,
        /// <summary>
        /// Download and get list of all the available groups inside the devices and for every panel
        /// </summary>
        INFO_GROUPS = 0x0020,
        /// <summary>
        /// Download and get list of all the available timers inside the devices and for every panel
        /// </summary>
        INFO_TIMERS = 0x0040,
        /// <summary>
        /// Download and get list of all the available extinguishers inside the devices and for every panel
        /// </summary>
        INFO_EXTINGUISHERS = 0x0080,
        /// <summary>
        /// Download and get status of all the available system counters (Bells and other system information) for every panel
        /// </summary>
        INFO_COUNTERS = 0x0800,
        /// <summary>
        /// Download and get configuration of <strong>all the configurable users available inside the devices</strong>, for every panel
        /// </summary>
        INFO_DEFAULT_USER = 0x0803,
        /// <summary>
        /// Download and get (and subscribe to) users of all roles: user, installer, qualified installer, user_no_master for every panel
        /// </summary>
        INFO_DEFAULT_INSTALLER = 0x0803,
        /// <summary>
        /// Download and get (and subscribe to) statuses of privacy for every panel
        /// </summary>
        INFO_PRIVACY_REVISION = 0x1000,
        /// <summary>
        /// Download and get all elements available in the panel with nested information
        /// </summary>
        ALL = 0xFFFF
    }

}
