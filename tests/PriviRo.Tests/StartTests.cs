using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using PriviRo;
using PriviRo.Droid;
using SellaNex;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// The app's start as Android makes it: MainActivity.OnCreate, then the first page the App chooses.
[Collection("App")]
public class StartTests
{
	/// <summary>
	/// Never disposed here: one server, started by the module initializer, serves every test in
	/// this class.
	/// </summary>
	static CloudServer.Server cloud;

	// The App's cloud URLs are read once, so the cloud they point at is started before anything touches App.
	[ModuleInitializer]
	internal static void StartCloud()
	{
		cloud = new CloudServer.Server();
		cloud.Start();
		Environment.SetEnvironmentVariable("PRIVIRO_CLOUD_URL", cloud.BaseUrl);
	}

	// A fresh install: empty app data; the activity as Android makes it (its assembly brings the platform services).
	static MainActivity Launch()
	{
		// Each launch gets a new temporary directory, so nothing stored by an earlier test is seen
		// as an existing install.
		FileSystem.AppDataDirectory = Directory.CreateTempSubdirectory("priviro").FullName;
		return new MainActivity();
	}

	// This thread becomes the UI thread; the app runs until the page shown is the one expected.
	static void Start(MainActivity activity, Func<bool> shown)
	{
		Screen.Attach();
		activity.PerformCreate(new Intent());
		// Stops after 20 seconds without failing, leaving the assertions below to report a page
		// that never came; each pump lasts at most one second, so the condition is rechecked.
		for (DateTime end = DateTime.UtcNow.AddSeconds(20); !shown() && DateTime.UtcNow < end; )
			Screen.RunUntilIdle(TimeSpan.FromSeconds(1));
	}

	[Fact]
	public void FirstStartShowsTheWelcomePage()
	{
		Start(Launch(), () => Screen.CurrentPage is PriviRo.Views.WelcomePage);

		Assert.IsType<PriviRo.Views.WelcomePage>(Screen.CurrentPage);
	}

	[Fact]
	public async System.Threading.Tasks.Task StoredSessionReachesTheShell()
	{
		MainActivity activity = Launch();
		var api = new TalmenexAPI(App.API_TEST_REST_URL, App.API_TEST_WS_URL, App.API_TEST_DATA_URL, App.API_TEST_PUSH_URL, CloudContext.FIRE, "", App.APP_NAME, "", App.API_CLIENT_APP);
		var (header, connected) = await api.InitAPIAsync("installer", "installer123", App.ClientId, "test", "test", App.API_CLIENT_APP, "1.0", "Android");
		Assert.True(connected, header.ErrMsg);
		await SecureStorage.SetAsync("notFirst", "1");
		await SecureStorage.SetAsync("sesstok", api.UserToken);
		await SecureStorage.SetAsync("servmode", "0");

		Start(activity, () => Screen.Outline().Contains("Plant North"));

		Assert.IsType<ShellInstaller>(Application.Current.MainPage);
		Assert.Contains("Plant North", Screen.Outline());
	}
}
