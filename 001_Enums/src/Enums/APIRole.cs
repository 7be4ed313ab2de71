namespace SellaNex
{
    /// <summary>
    /// Identifies the role of the user currently logged.
    /// </summary>
    public enum APIRole
    {
        /// <summary>
        /// User or Installer permissions are undefined at the moment.
        /// NOTE: This value SHOULD NOT BE found in any of the User instances.
        /// </summary>
        UNDEFINED = int.MinValue,
        /// <summary>
        /// User has role = USER and can access the API accordingly.
        /// </summary>
        USER = 1,
        /// <summary>
        /// User has role = INSTALLER and can access the API accordingly.
        /// Please notice that users with this role will ALWAYS have Master permission enabled.
        /// </summary>
        INSTALLER = 2
    }

}
