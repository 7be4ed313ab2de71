/*
 * Hosts the Xamarin.Forms app on Android: it initializes the platform plugins, loads App, and
 * passes notification taps into App handlers. Taps that start the app arrive in OnCreate, and taps
 * while the single-top activity is already showing arrive in OnNewIntent. Each path builds a
 * NotificationDetail when a systemId is present, or otherwise forwards Title/Content/ContentType
 * broadcast extras. Back presses go to popups first, then follow Shell root rules.
 * NotificationDismissReceiver asks FirebaseService to clear a system's notification group when a
 * notification is dismissed.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using SellaNex;
using PriviRo.Service;
using Java.Lang;
using Plugin.CurrentActivity;
using Rg.Plugins.Popup;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviRo.Droid {
    /// <summary>
    /// SingleTop sends a notification tap to OnNewIntent when this activity is already on top, and
    /// the listed config changes keep rotation from recreating it.
    /// </summary>
    [Activity(Icon = "@mipmap/fire_app_launcher", RoundIcon = "@mipmap/fire_app_launcher_round", Theme = "@style/MainTheme.Splash", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity {
        /// <summary>
        /// Points at the most recently created activity, set at the start of OnCreate.
        /// </summary>
        public static MainActivity CurrentInstance;

        /// <summary>
        /// Set by the first back press on the systems root and reset 2000 ms later, so exiting
        /// needs a second press within that window.
        /// </summary>
        bool backAlreadyPressed = false;

        protected override void OnCreate(Bundle savedInstanceState) {
            CurrentInstance = this;

            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            // Replaces the splash theme before base.OnCreate builds the content views.
            SetTheme(Resource.Style.MainTheme);

            base.OnCreate(savedInstanceState);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);

            Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            FormsMaterial.Init(this, savedInstanceState);
            global::Xamarin.FormsMaps.Init(this, savedInstanceState);
            Popup.Init(this);

            LoadApplication(new App());

            if (Intent.HasExtra("systemId")) { //launch from some notification
                if (FirebaseService.CurrentInstance != null) { //app instance active background or foreground
                    // HasExtra has already confirmed the key, so the -1 default is not used here.
                    FirebaseService.CurrentInstance.ClearNotificationGroup(Intent.GetLongExtra("systemId", -1));
                } else { //app instance killed
                    NotificationManager notificationManager = NotificationManager.FromContext(this);
                    // With no FirebaseService instance to clear the group, only the notification
                    // posted with id 0 is cancelled.
                    notificationManager.Cancel(0);
                }

                // An eventClass of "Maintenance" maps to CALENDAR, and any other value, including
                // null, maps to MISC; Group is always FAULT.
                NotificationDetail info = new NotificationDetail {
                    Class = Intent.GetStringExtra("eventClass") == "Maintenance" ? EventClass.CALENDAR : EventClass.MISC,
                    Group = FireEventGroup.FAULT,
                    Id = (ulong)Intent.GetLongExtra("systemId", 0),
                    Category = Intent.GetStringExtra("eventCategory")
                };
                App.HandleNotification(info);
            }
            else {
                //Check if the app was launched from a broadcast notification
                string title = Intent.GetStringExtra("Title");
                string content = Intent.GetStringExtra("Content");
                string contentType = Intent.GetStringExtra("ContentType");

                if (title != null && content != null && contentType != null)
                    App.HandleBroadcastNotification(title, content, contentType);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) {
            // Forwards the result to Plugin.Permissions so its pending permission requests
            // complete.
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M) {
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        /// <summary>
        /// Empty callback required by Popup.SendBackPressed.
        /// </summary>
        private void OnPopupBackPressed() {
        }

        public override void OnBackPressed() {
            // A false result means no popup handled the press.
            if (!Popup.SendBackPressed(OnPopupBackPressed)) {
                try {
                    Page currentPage = Xamarin.Forms.Application.Current.MainPage;
                    // The custom behaviour applies only at the Shell root with no modal pages
                    // open.
                    if (currentPage is Shell shell && shell.Navigation.NavigationStack.Count <= 1 && shell.Navigation.ModalStack.Count <= 0) {
                        if (shell.CurrentItem.Route == App.SYSTEMS_ROUTE) {
                            // For example, the first press sets the flag, and a second press
                            // within two seconds calls base, which leaves the activity.
                            if (backAlreadyPressed) {
                                base.OnBackPressed();
                                return;
                            }
                            else
                                backAlreadyPressed = true;

                            new Handler().PostDelayed(() => backAlreadyPressed = false, 2000);
                        }
                        else
                            Xamarin.Forms.Shell.Current.GoToAsync("//" + App.SYSTEMS_ROUTE);
                    }
                    else
                        base.OnBackPressed();
                }
                catch (Java.Lang.Exception) {
                    // Falls back to default back handling if the Shell checks throw.
                    base.OnBackPressed();
                }
            }
        }

        protected override void OnNewIntent(Intent newIntent) {
            base.OnNewIntent(newIntent);

            //Check if the user is deleting a system
            if (newIntent.GetBooleanExtra("deleting", false))
                return;

            long systemId = newIntent.GetLongExtra("systemId", -1);
            string eventClass = newIntent.GetStringExtra("eventClass");
            string eventCategory = newIntent.GetStringExtra("eventCategory");

            FirebaseService.CurrentInstance?.ClearNotificationGroup(systemId);

            // Unlike OnCreate, which checks HasExtra, a missing or zero systemId here falls
            // through to the broadcast branch.
            if (systemId > 0) {
                NotificationDetail info = new NotificationDetail {
                    Class = eventClass == "Maintenance" ? EventClass.CALENDAR : EventClass.MISC,
                    Group = FireEventGroup.FAULT,
                    Id = (ulong)systemId,
                    Category = eventCategory
                };
                App.HandleNotification(info);
            }
            else {
                //Check if the app was launched from a broadcast notification
                string title = newIntent.GetStringExtra("Title");
                string content = newIntent.GetStringExtra("Content");
                string contentType = newIntent.GetStringExtra("ContentType");

                if (title != null && content != null && contentType != null)
                    App.HandleBroadcastNotification(title, content, contentType);
            }
        }
    }

    /// <summary>
    /// Not exported, so it only receives intents addressed to it by this app, and clears the
    /// dismissed system's notification group.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    public class NotificationDismissReceiver : BroadcastReceiver {
        public override void OnReceive(Context context, Intent newIntent) {
            long systemId = newIntent.GetLongExtra("systemId", -1);
            FirebaseService.CurrentInstance?.ClearNotificationGroup(systemId);
        }
    }
}
