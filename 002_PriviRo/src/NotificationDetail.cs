// The project's NotificationDetail and ServerMode, written from their callers (MainActivity, App, SystemsPage, LoginPage).
using SellaNex;

namespace PriviRo
{
    public struct NotificationDetail
    {
        public EventClass Class { get; set; }
        public FireEventGroup Group { get; set; }
        public ulong Id { get; set; }
        public string Category { get; set; }
    }

    public enum ServerMode
    {
        TEST = 0,
        PRODUCTION = 1
    }
}
