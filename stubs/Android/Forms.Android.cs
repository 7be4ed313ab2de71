// Stand-in for Xamarin.Forms' Android platform (FormsAppCompatActivity, Forms/FormsMaterial/FormsMaps Init)
// and Plugin.CurrentActivity: LoadApplication makes the app current and starts it.
using Android.App;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : Activity
	{
		public static int TabLayoutResource { get; set; }
		public static int ToolbarResource { get; set; }

		protected void LoadApplication(Application application)
		{
			Application.Current = application;
			application.SendStart();
		}

		// Back goes to the Forms pages first; when none takes it, the activity finishes.
		public override void OnBackPressed()
		{
			if (!Xamarin.Forms.Internals.Screen.Back())
				Finish();
		}
	}
}

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static bool IsInitialized { get; private set; }
		public static void Init(global::Android.Content.Context activity, Bundle bundle) => IsInitialized = true;
	}

	public static class FormsMaterial
	{
		public static void Init(global::Android.Content.Context activity, Bundle bundle) { }
	}
}

namespace Xamarin
{
	public static class FormsMaps
	{
		public static void Init(global::Android.Content.Context activity, Bundle bundle) { }
	}
}

namespace Plugin.CurrentActivity
{
	public class CrossCurrentActivity
	{
		public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
		public Activity Activity { get; private set; }

		public void Init(Activity activity, Bundle bundle) => Activity = activity;
	}
}
