// Stand-in for the Android API (Android.App, Android.Content, Android.OS, Android.Runtime, Java.Lang):
// only what MainActivity and the Android-side classes call. Android itself is the host program (stubs/AndroidHost).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Android
{
	public static class Manifest { }
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName) { }
		public bool IsApplication { get; set; }
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

namespace Java.Lang
{
	public class Exception : System.Exception
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}
}

namespace Android.OS
{
	public class Bundle { }

	public enum BuildVersionCodes { M = 23, O = 26 }

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// Always O (API 26) in this stub. On a device it is that device's API level.
			/// </summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.O;
		}
	}

	// Posts work to the main thread after a delay (Xamarin.Forms' main-thread queue stands for Android's looper).
	public class Handler
	{
		public bool PostDelayed(Action action, long delayMillis)
		{
			Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => Xamarin.Forms.Device.BeginInvokeOnMainThread(action));
			return true;
		}
	}
}

namespace Android.Content
{
	public partial class Context { }

	// An intent with its extras, as the host builds it from its command line.
	public class Intent
	{
		private readonly Dictionary<string, string> extras = new Dictionary<string, string>();

		public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
		public bool HasExtra(string name) => extras.ContainsKey(name);
		public string GetStringExtra(string name) => extras.TryGetValue(name, out string v) ? v : null;
		public long GetLongExtra(string name, long defaultValue) => extras.TryGetValue(name, out string v) && long.TryParse(v, out long l) ? l : defaultValue;
		public bool GetBooleanExtra(string name, bool defaultValue) => extras.TryGetValue(name, out string v) && bool.TryParse(v, out bool b) ? b : defaultValue;
	}

	public abstract class BroadcastReceiver : Context
	{
		public abstract void OnReceive(Context context, Intent intent);
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

	public enum LaunchMode { Multiple = 0, SingleTop = 1 }

	public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.App
{
	using Android.Content;
	using Android.Content.PM;
	using Android.OS;

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Icon { get; set; }
		public string RoundIcon { get; set; }
		public string Theme { get; set; }
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public bool Enabled { get; set; }
		public bool Exported { get; set; }
	}

	public class Activity : Context
	{
		public Intent Intent { get; set; } = new Intent();
		public bool IsFinishing { get; private set; }
		public int ThemeId { get; private set; }

		public void SetTheme(int resId) => ThemeId = resId;
		public virtual void Finish() => IsFinishing = true;

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		/// <summary>
		/// This stub makes the new intent the activity's Intent. On Android, OnNewIntent leaves
		/// Intent as the launching one until SetIntent is called.
		/// </summary>
		protected virtual void OnNewIntent(Intent intent) => Intent = intent;
		public virtual void OnBackPressed() => Finish();
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

		// What Android does to an activity: the host calls these.
		public void PerformCreate(Intent intent) { Intent = intent ?? new Intent(); OnCreate(null); }
		public void PerformNewIntent(Intent intent) => OnNewIntent(intent);
	}

	public class NotificationManager
	{
		public List<int> Cancelled { get; } = new List<int>();

		public static NotificationManager FromContext(Context context) => new NotificationManager();
		/// <summary>
		/// In this stub Cancel only records the id, on a fresh manager from each FromContext call,
		/// so nothing is removed. On Android, Cancel takes the posted notification off the screen.
		/// </summary>
		public void Cancel(int id) => Cancelled.Add(id);
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public static class Secure
		{
			public const string AndroidId = "android_id";

			// The device's id: PRIVIRO_DEVICE_ID when set, else one made from this machine's name (the same at each start).
			public static string GetString(Android.Content.ContentResolver resolver, string name) =>
				Environment.GetEnvironmentVariable("PRIVIRO_DEVICE_ID") ?? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName))).Substring(0, 16).ToLowerInvariant();
		}
	}
}

namespace Android.Content
{
	public class ContentResolver { }

	public partial class Context
	{
		public ContentResolver ContentResolver { get; } = new ContentResolver();
	}
}

namespace Android.App
{
	public class Application
	{
		public static Android.Content.Context Context { get; } = new Android.Content.Context();
	}

	public class Service : Android.Content.Context
	{
		public virtual void OnCreate() { }
	}
}
