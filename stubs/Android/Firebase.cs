// Stand-in for Firebase Cloud Messaging (Xamarin.Firebase.Messaging), a push service that can't be had here:
// it hands each device one token and delivers no messages.
using System;

namespace Firebase.Messaging
{
	public class FirebaseMessagingService : Android.App.Service
	{
		public virtual void OnNewToken(string token) { }
	}

	public class FirebaseMessaging
	{
		public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

		public string GetToken() => "fcm-" + Android.Provider.Settings.Secure.GetString(null, Android.Provider.Settings.Secure.AndroidId);
	}
}
