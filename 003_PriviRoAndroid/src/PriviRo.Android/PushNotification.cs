/*
 * The Android side of IPushNotification, registered for DependencyService: it gives the Firebase
 * token and dismisses a system's notification.
 */
using Android.App;
using Firebase.Messaging;
using PriviRo.DependencyServices;
using PriviRo.Service;

[assembly: Xamarin.Forms.Dependency(typeof(PriviRo.Droid.PushNotification))]
namespace PriviRo.Droid {
    public class PushNotification : IPushNotification {
        public string GetToken() => FirebaseMessaging.Instance.GetToken();

        public void DismissNotification(string systemId) {
            // Without a running FirebaseService, the same id is cancelled directly. A non-numeric
            // systemId makes Parse throw.
            if (FirebaseService.CurrentInstance != null)
                FirebaseService.CurrentInstance.ClearNotificationGroup(long.Parse(systemId));
            else
                NotificationManager.FromContext(Application.Context).Cancel(int.Parse(systemId));
        }
    }
}
