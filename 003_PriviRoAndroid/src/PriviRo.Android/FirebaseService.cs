using Android.App;
using Firebase.Messaging;

namespace PriviRo.Service {
    // Receives the fire cloud's push notifications; they are shown grouped by system (one notification id per system).
    public class FirebaseService : FirebaseMessagingService {
        public static FirebaseService CurrentInstance;

        public override void OnCreate() {
            base.OnCreate();
            CurrentInstance = this;
        }

        public void ClearNotificationGroup(long systemId) {
            NotificationManager.FromContext(this).Cancel((int)systemId);
        }
    }
}
