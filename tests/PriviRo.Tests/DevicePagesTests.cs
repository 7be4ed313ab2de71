/*
 * Drives the device pages of system 101 through the screen helper. OpenPanels logs in, opens the
 * WebSocket, loads the system and shows PanelsPage inside a NavigationPage. OpenTile taps a tile
 * by its visible title and waits until that page is on top. Each test then runs one page's command
 * and uses Until to wait for the cloud's echo on the WebSocket to change the view model, so a
 * check passes only after the full round trip. The tests share the App collection, so they run one
 * after another against the same static App state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PriviRo;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using PriviRo.Views;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// The device pages of a system (PanelsPage and the pages its tiles open) against the cloud stand-in:
// each lists the seeded objects and a command reaches the cloud and comes back on the WebSocket.
[Collection("App")]
public class DevicePagesTests : AppPageTests
{
	/// <summary>
	/// Set by OpenPanels and read by OpenTile through CurrentPage, so OpenPanels must run first.
	/// </summary>
	NavigationPage nav;

	public DevicePagesTests() : base("privi-devices", null) { }


	// Logs in as installer, loads system 101 as SystemsPage/SystemDetailPage do and opens its PanelsPage (tile TILE_TREE).
	void OpenPanels()
	{
		Screen.Attach();
		// Stores the notFirst flag that a returning install has, before the App is built.
		Xamarin.Essentials.SecureStorage.SetAsync("notFirst", "true").Wait();
		var app = new App();
		Application.Current = app;
		var api = AppPageTests.LogIn(server, "installer");
		// The WebSocket is opened by hand because SystemsPage is not shown here, and every echo
		// the tests wait for arrives on it.
		Assert.True(Wait(api.WSOpenConnection()));
		var systems = new SystemsVM();
		// ContinueWith(t => true) gives a task that always completes, so a failed fetch or load
		// does not throw here and a later step shows what is missing.
		Wait(((AsyncCommand)systems.FetchAll).ExecuteAsync().ContinueWith(t => true));
		var system = systems.FireSystemVMById(101);
		Wait(system.LoadSystemData().ContinueWith(t => true));
		nav = new NavigationPage(new PanelsPage(new ObservableCollection<string> { system.Name }, new PanelsVM(system)));
		app.MainPage = nav;
		// Runs the UI queue for up to two seconds so PanelsPage can build its tiles before a test
		// taps one.
		Screen.RunUntilIdle(TimeSpan.FromSeconds(2));
		Wait(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync().ContinueWith(t => true)); // LoginPage's privacy popup
	}

	T OpenTile<T>(string title) where T : Page
	{
		// Tap returns false when no element shows the title, and the outline then becomes the
		// failure message.
		Assert.True(Screen.Tap(title), Screen.Outline());
		Until(() => nav.CurrentPage is T);
		// One more second of idle time lets the new page load its list before the caller reads it.
		Screen.RunUntilIdle(TimeSpan.FromSeconds(1));
		return (T)nav.CurrentPage;
	}

	[Fact]
	public void ZonesPageListsTheZonesAndABypassComesBackOnTheWebSocket()
	{
		OpenPanels();
		var page = OpenTile<ZonesPage>("Zones");
		var outline = Screen.Outline();
		Assert.Contains("Zone 1 Offices", outline);
		Assert.Contains("Zone 2 Store", outline);

		var zone = page.ViewModel.Zones.First(z => z.Name == "Zone 1 Offices");
		zone.ChangeBypassedCommand.Execute(null);
		// The command returns before the cloud answers, so the zone is Bypassed and no longer busy
		// only after the echo has been applied.
		Until(() => zone.Bypassed && !zone.IsBusy);
		Assert.Contains("Switch on", Screen.Outline());
	}

	[Fact]
	public void AZoneOpensItsPointsWhoseExclusionComesBackAndAPointOpensItsDetail()
	{
		OpenPanels();
		OpenTile<ZonesPage>("Zones");
		var points = OpenTile<PointsPage>("Zone 1 Offices");
		Assert.Contains("Siren hall", Screen.Outline());

		var point = points.ViewModel.Points.First(p => p.Name == "Smoke office");
		point.ChangeBypassedCommand.Execute(null);
		Until(() => point.Bypassed && !point.IsBusy);

		OpenTile<PointDetailPage>("Smoke office");
		Assert.Contains("Loop 1", Screen.Outline());
	}

	[Fact]
	public void GroupAndTimerActivationComeBackOnTheWebSocket()
	{
		OpenPanels();
		var group = OpenTile<GroupsPage>("Groups").ViewModel.Groups.Single();
		group.ChangeOutputCommand.Execute(null);
		Until(() => group.Alarm && !group.IsBusy);

		// Goes back to PanelsPage so the Timers tile can be tapped.
		Screen.Back();
		var timer = OpenTile<TimersPage>("Timers").ViewModel.Timers.Single();
		// The timer's output is seeded on, so a single toggle must turn it off.
		Assert.True(timer.OutputOn);
		timer.ChangeOutputCommand.Execute(null);
		Until(() => !timer.OutputOn && !timer.IsBusy);
	}

	[Fact]
	public void DialerCallsExclusionAndStopAllCallsAreShown()
	{
		OpenPanels();
		var page = OpenTile<DialersPage>("Dialer");
		// The first dashboard element is the alarm-calls toggle, and turning it off must clear
		// both the toggle and the view model's AlarmCalls.
		var alarmCalls = (ToggleDashboardElement)page.Elements[0];
		Assert.True(alarmCalls.IsToggled);
		alarmCalls.ActionCommand.Execute(null);
		Until(() => !alarmCalls.IsToggled && !page.ViewModel.AlarmCalls);

		Assert.True(Screen.Tap("Stop all calls"));
		// The confirmation arrives as an alert, which is dismissed with Ok so the page is left
		// clean.
		Until(() => Screen.Outline().Contains("All calls stopped"));
		Assert.True(Screen.Tap("Ok"));
	}

	[Fact]
	public void ExtinguisherDisableComesBackOnTheWebSocket()
	{
		OpenPanels();
		var page = OpenTile<ExtinctionsPage>("Extinctions");
		Assert.Contains("Server room gas", Screen.Outline());
		var extinction = (ToggleDashboardElement)page.Elements[0];
		extinction.ActionCommand.Execute(null);
		Until(() => !extinction.IsToggled && !extinction.IsBusy);
	}
}
