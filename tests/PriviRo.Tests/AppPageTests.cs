using System;
using System.Linq;
using System.Threading.Tasks;
using PriviRo;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// Pages on the screen stand-in: the cloud stand-in started in-process, the user (installer unless a test class signs in itself: null)
// logged in against it, and a root page to push them on.
[Collection("App")]
public abstract class AppPageTests : IDisposable
{
	protected readonly CloudServer.Server server = new CloudServer.Server();
	protected readonly ContentPage root = new ContentPage { Title = "root" };

	protected AppPageTests(string dataFolder, string user = "installer")
	{
		server.Start();
		// Each test instance gets a fresh temporary data folder, so files written by one test are
		// never read by the next.
		Xamarin.Essentials.FileSystem.AppDataDirectory = System.IO.Directory.CreateTempSubdirectory(dataFolder).FullName;
		Screen.Attach();
		// With a null user the class signs in itself, and no main page is set here.
		if (user == null)
			return;
		LogIn(server, user);
		new App().MainPage = new NavigationPage(root);
		CloseDialogsAndPopups();
	}

	// LoginPage's sign-in (password: the user name and 123) against the cloud stand-in; sets App.API and App.CurrentUser
	internal static TalmenexAPI LogIn(CloudServer.Server server, string user)
	{
		var api = new TalmenexAPI(server.BaseUrl + "/rest", "ws" + server.BaseUrl.Substring(4) + "/ws", server.BaseUrl + "/data", server.BaseUrl + "/push",
			CloudContext.FIRE, "", App.APP_NAME, "", App.API_CLIENT_APP);
		Assert.True(Wait(api.InitAPIAsync(user, user + "123", "PriviRo-test", "test", "test device", App.API_CLIENT_APP, "1.0", "Android 14")).Item2);
		App.API = api;
		App.CurrentUser = Wait(api.GetUserInfoAsync()).Item2;
		return api;
	}

	// a Shell as the app's main page, for the pages that reach Shell.Current
	internal static Shell ShowShell()
	{
		var shell = new Shell();
		shell.Items.Add(new ContentPage());
		Application.Current.MainPage = shell;
		return shell;
	}

	// what other tests or the app's start left on the screen
	internal static void CloseDialogsAndPopups()
	{
		Pump(0.2);
		foreach (var dialog in Dialog.Pending.ToArray())
			dialog.Choose(dialog.AllButtons().Last());
		Wait(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync());
	}

	public virtual void Dispose()
	{
		CloseDialogsAndPopups();
		App.API?.Dispose();
		App.API = null;
		Wait(Task.Run(server.Dispose)); // the client's closing work runs on the screen thread
	}

	internal static void Pump(double seconds)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		// RunUntilIdle is given only the time left, so a pump overruns its end by at most one run.
		while (DateTime.UtcNow < end)
			Screen.RunUntilIdle(end - DateTime.UtcNow);
	}
	internal static void Until(Func<bool> condition, double seconds = 10)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition() && DateTime.UtcNow < end)
			Pump(0.1);
		// The condition is checked once more after the deadline, so it still passes if it turns
		// true at the last moment.
		Assert.True(condition(), "timed out");
	}
	internal static T Wait<T>(Task<T> t) { Wait((Task)t); return t.Result; }
	/// <summary>
	/// Waiting by pumping rather than blocking lets continuations posted to the screen thread run.
	/// GetResult rethrows the task's own exception, not an AggregateException.
	/// </summary>
	internal static void Wait(Task t) { Until(() => t.IsCompleted); t.GetAwaiter().GetResult(); }
}
