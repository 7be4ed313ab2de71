// The details of a push notification (NotificationDetail) and the cloud server mode (ServerMode).
using SellaNex;

namespace PriviRo
{
    /// <summary>
    /// A struct, so assignment copies it. The default has Id 0 and Category null.
    /// </summary>
    public struct NotificationDetail
    {
        public EventClass Class { get; set; }
        public FireEventGroup Group { get; set; }
        public ulong Id { get; set; }
        public string Category { get; set; }
    }

    public enum ServerMode
    {
        /// <summary>
        /// Values are set explicitly so reordering the members keeps them.
        /// </summary>
        TEST = 0,
        PRODUCTION = 1
    }
}
