/*
 * Drives the app's pages and view models end to end against an in-process cloud server, one Fact
 * per flow, asserting on the text outline that Screen renders and on view-model state. Each test
 * starts signed out, because the base receives a null user, and then calls the local LogIn with
 * the account it needs and the choice of opening the WebSocket. Open, Until, Pump and Wait keep
 * the screen thread running so that async commands, popups and messages finish before each
 * assertion. Tests change the server's Store directly to cause pushes, offline states, bindings
 * and token expiry that the app must react to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PriviRo;
using PriviRo.Controls;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using PriviRo.Views;
using Rg.Plugins.Popup.Services;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using static EventsPagesTests;

// Slips seen on the screen (systems, events, devices, customers, enroll, walk test) and the first-commit peek row
// and default avatar, through the pages and view models as the app joins them, against the cloud stand-in in-process.
[Collection("App")]
public class AppSlipsTests : AppPageTests
{
	/// <summary>
	/// A null user makes the base constructor return right after starting the server and attaching
	/// the screen, so no one is signed in and no App exists until a test calls LogIn.
	/// </summary>
	public AppSlipsTests() : base("slips-tests", null) { }

	// LoginPage's sign-in; the WebSocket opened as SystemsPage opens it (or by the SystemsPage shown)
	void LogIn(string user, bool openWebSocket = true)
	{
		// The base class's static sign-in is named in full because this instance method hides it.
		// It sets App.API and App.CurrentUser, which every page below reads.
		var api = AppPageTests.LogIn(server, user);
		// When openWebSocket is false the || short-circuits, so WSOpenConnection is never called
		// and the socket is left to the page that opens it.
		Assert.True(!openWebSocket || Wait(api.WSOpenConnection()));
		// Wrapping root in a NavigationPage under a fresh App gives root.Navigation a stack, which
		// the PushAsync calls in the tests rely on.
		new App().MainPage = new NavigationPage(root);
		CloseDialogsAndPopups();
	}

	/// <summary>
	/// The push service is registered before the page is built, and the method waits for more than
	/// one entry in Systems. The list can also hold SystemsVM.AllSystemsSystem, as the filter in
	/// the first test shows.
	/// </summary>
	SystemsPage OpenSystemsPage()
	{
		DependencyService.Register<PriviRo.Droid.PushNotification>(); // as the Android head brings it
		var page = new SystemsPage();
		Application.Current.MainPage = new NavigationPage(page);
		Until(() => page.ViewModel.Systems.Count > 1);
		CloseDialogsAndPopups();
		return page;
	}

	/// <summary>
	/// Awaits FetchAll through its AsyncCommand so that the list is complete before the lookup. It
	/// then loads the system's data and looks the same id up again for the returned view model.
	/// </summary>
	static FireSystemVM LoadedSystem(uint id)
	{
		var systems = new SystemsVM();
		Wait(((AsyncCommand)systems.FetchAll).ExecuteAsync());
		Wait(systems.FireSystemVMById(id).LoadSystemData());
		return systems.FireSystemVMById(id);
	}

	/// <summary>
	/// Waits for the text, taps it (the outline becomes the assertion message on failure) and waits
	/// until the page is a T. It then pumps one more second so the new page's loading runs before
	/// the page is returned.
	/// </summary>
	static T Open<T>(string tapped) where T : Page
	{
		Until(() => Shown(tapped));
		Assert.True(Screen.Tap(tapped), Screen.Outline());
		Until(() => Screen.CurrentPage is T);
		Pump(1);
		return (T)Screen.CurrentPage;
	}

	/// <summary>
	/// Pre-order walk of the logical tree: the element first, then each child's subtree. The tests
	/// use it to reach controls that have no name.
	/// </summary>
	static IEnumerable<Element> Tree(Element e) => e.LogicalChildren.SelectMany(Tree).Prepend(e);
	/// <summary>
	/// Substring test on the whole outline, so text inside a longer line also counts.
	/// </summary>
	static bool Shown(string text) => Screen.Outline().Contains(text);

	[Fact]
	public void SystemsPagePullsShowsOfflineAndAllCustomersSystemsAndItsDetailShowsCommandsAndTheReachLoss()
	{
		LogIn("installer", false);
		var page = OpenSystemsPage();
		var acme = server.Store.Root.SelectToken("$.customers[?(@.Company == 'Acme Srl')].CustomerId");
		server.Store.Root.SelectToken("$.systems[?(@.Id == 102)]")["CustomerId"] = acme.DeepClone(); // bound with no message to the app
		Tree(page).OfType<RefreshView>().Single().IsRefreshing = true; // the pull
		// The store change sent nothing to the app, so only the pull refresh can bring system 102
		// into the list.
		Until(() => page.ViewModel.Systems.Any(s => s.Id == 102));
		Assert.True(Screen.Tap("System"));
		// The tag text is built with the same `_()` string extension the app uses, so the check
		// does not depend on its resolved wording.
		Until(() => Shown($"[Warehouse South {"SystemOfflineTag"._()}]"));
		Screen.Tap("Cancel");

		page.ViewModel.SelectedCustomer = SystemsVM.AllCustomersCustomer;
		// With the all-customers entry selected, both named systems are listed. The pseudo entry
		// is dropped and names are sorted so that list order does not matter.
		Assert.Equal(new[] { "Plant North", "Warehouse South" }, page.ViewModel.Systems.Where(s => s != SystemsVM.AllSystemsSystem).Select(s => s.Name).OrderBy(n => n));

		page.ViewModel.SelectedSystem = page.ViewModel.FireSystemVMById(101);
		Until(() => page.NextBtnVisible);
		Open<SystemDetailPage>("Next");
		Screen.Back(); // a detail closed hears the system no more
		Until(() => Screen.CurrentPage == page);
		var detail = Open<SystemDetailPage>("Next");
		detail.ViewModel.ResetCommand.Execute(null);
		Until(() => Shown($"[alert] {"Info"._()}: {"CommandSentToSystem"._()}"));
		Pump(0.5);
		// After half a second more, exactly one alert line is present, so the reset reply is shown
		// once even though a detail was opened and closed before.
		Assert.Single(Screen.Outline().Split('\n'), l => l.StartsWith("[alert]"));
		Screen.Tap("Ok");
		Assert.True(Screen.Tap("SystemCommands"._()));
		// Setting 101 offline while the commands popup is open must bring up SystemDown. Reset
		// must then be disabled but still drawn, with background and text colours that differ.
		server.Store.SetOnline(101, false);
		Until(() => Shown("SystemDown"._()));
		var reset = Tree(PopupNavigation.Instance.PopupStack.Last()).OfType<Button>().Single(b => b.Text == "Reset"._()); // the open commands
		Assert.False(reset.IsEnabled);
		Assert.NotEqual(reset.BackgroundColor, reset.TextColor);
		Screen.Tap("Ok");
		Until(() => Screen.CurrentPage == page);
	}

	[Fact]
	public void RegisterOffersTheUpdateOnTheFirstAlertAndCloudAndCalendarFiltersFetchAndPageTheirClass()
	{
		LogIn("installer");
		var page = new EventRegisterPage(new ObservableCollection<string> { "Plant North" }, LoadedSystem(101));
		Wait(root.Navigation.PushAsync(page));
		Pump(1.5);
		server.Store.SetOnline(101, true); // an alert of the system on the WebSocket
		// NeedToUpdate must turn true on the first alert for this system that arrives over the
		// WebSocket.
		Until(() => page.NeedToUpdate);

		// The 52 created drills plus one cloud event already in the store make 53 rows. The first
		// page shows 50, and the threshold call must fetch the remaining 3; the oldest, listed
		// last, is the stored check.
		for (int i = 0; i < 52; i++)
			Wait(App.API.CreateCustomDeviceEventAsync(101, EventType.TRAINING, "drill " + i));
		Assert.True(Screen.Tap("Calendar"._()));
		// The Calendar filter must show only the calendar entry and none of the training events
		// just created.
		Until(() => Rows(page).SequenceEqual(new[] { "Maintenance due - Quarterly maintenance" }));
		Assert.True(Screen.Tap("Cloud"._()));
		Until(() => Rows(page).Length == 50);
		// The threshold event is raised by hand in place of scrolling to the end of the list, and
		// it triggers the next page.
		page.FindByName<CollectionView>("cvItems").SendRemainingItemsThresholdReached();
		Pump(1);
		Assert.Equal(53, Rows(page).Length);
		Assert.Equal("Quarterly check done", Rows(page).Last());
	}

	[Fact]
	public void PointDetailChartsTheHistoryAndNumbersModulePointsAndAnotherExtinguisherShowsItsState()
	{
		LogIn("installer");
		server.Store.Root.SelectToken("$..Points[?(@.Name == 'Relay bell')]")["Id"] = 10100113401019; // module point 19
		server.Store.Root.SelectToken("$..Extinguishers[?(@.Name == 'Archive gas')]")["Status"] = 7;
		var system = LoadedSystem(101);
		// The page gets the breadcrumb list and a PanelsVM on the loaded system. Each Open then
		// goes one level down by tapping a row's text.
		Wait(root.Navigation.PushAsync(new PanelsPage(new ObservableCollection<string> { system.Name }, new PanelsVM(system))));
		Pump(1);
		Open<ZonesPage>("Zones");
		Open<PointsPage>("Zone 1 Offices");
		var point = Open<PointDetailPage>("Smoke office");
		// The visible chart must be bound to the same PAVHistory collection instance, not a copy.
		Assert.Same(point.ViewModel.PAVHistory, Tree(point).OfType<SkiaChart>().Single(c => c.IsVisible).DataPoints);
		Screen.Back();
		Open<PointDetailPage>("Relay bell");
		Assert.Contains("IFM4R/02/020", Screen.Outline());

		// Three Backs return from the relay's detail through points and zones to the panels page,
		// where Extinctions is tapped.
		Screen.Back(); Screen.Back(); Screen.Back();
		var extinctions = Open<ExtinctionsPage>("Extinctions");
		Assert.True(Screen.Type("ExtinctionModule"._(), "Archive gas"));
		// After typing the module name, every element still listed must be untoggled for the
		// status written into the store above.
		Assert.All(extinctions.Elements, e => Assert.False(((ToggleDashboardElement)e).IsToggled));
	}

	[Fact]
	public void CustomerDetailAsksOnceShowsTheUnbindAndTheEditedRowAndBindingAsksAgainAfterNo()
	{
		LogIn("installer");
		var list = new CustomersListPage();
		Wait(root.Navigation.PushAsync(list));
		Until(() => Shown("Acme Srl - Carla Rossi"));
		// The detail is opened and left three times before the fourth open, yet a single alert is
		// expected after Delete, so questions must not pile up across visits.
		for (int i = 0; i < 3; i++)
		{
			Open<CustomerDetailPage>("Acme Srl - Carla Rossi");
			Screen.Back();
			Until(() => Screen.CurrentPage == list);
		}
		var detail = Open<CustomerDetailPage>("Acme Srl - Carla Rossi");
		Assert.True(Screen.Tap("Edit"._()));
		// The company is edited on the view model's element between Edit and Save, and the list
		// row must then show the new name.
		detail.ViewModel.ActiveElement.Company = "Acme Spa";
		Assert.True(Screen.Tap("Save"._()));
		Until(() => Screen.CurrentPage == list);
		Assert.Contains("Acme Spa - Carla Rossi", Screen.Outline());

		detail = Open<CustomerDetailPage>("Acme Spa - Carla Rossi");
		Assert.True(Screen.Tap("Delete"._()));
		Pump(0.5);
		Assert.Single(Screen.Outline().Split('\n'), l => l.StartsWith("[alert]"));
		Assert.True(Screen.Tap("No"._()));
		Pump(0.5);
		Assert.DoesNotContain("[alert]", Screen.Outline()); // No closes the question and nothing else
		Assert.Same(detail, Screen.CurrentPage);
		detail.MobileCallCommand.Execute(null); // Carla has no mobile number
		Until(() => Shown($"[alert] {"Error"._()}: {"MobileNumber"._()}"));
		Screen.Tap("Ok");

		// Single() requires exactly one bound system. Unbinding asks a yes/no question first and
		// reports SystemUnbound after Yes.
		var plant = detail.ViewModel.ActiveElement.BoundSystems.Single();
		detail.UnbindCommand.Execute(plant);
		Pump(0.3);
		Assert.True(Screen.Tap("Yes"._()));
		Until(() => Shown($"[alert] {"Info"._()}: {"SystemUnbound"._()}"));
		Screen.Tap("Ok");

		Wait(root.Navigation.PushAsync(new UserBindingPage(plant)));
		Until(() => Shown("Acme Spa - Carla Rossi"));
		// The customer is tapped twice and answered No each time; the bind question must come back
		// on the second tap.
		for (int i = 0; i < 2; i++)
		{
			Assert.True(Screen.Tap("Acme Spa - Carla Rossi"));
			Until(() => Shown("AskToBind"._()));
			Screen.Tap("No"._());
			Pump(0.3);
		}
	}

	[Fact]
	public void RefreshedOtpCountsDownAlone()
	{
		LogIn("supervisor");
		var page = new EnrollSupervisorPage();
		Wait(root.Navigation.PushAsync(page));
		Until(() => page.HasOTP);
		// The wait goes past one second before the refresh, so the refreshed code's deadline can
		// differ from the first.
		Pump(1.2);
		Wait(((AsyncCommand)page.RefreshCommand).ExecuteAsync());
		var expiries = new HashSet<long>();
		// Each ETA change is turned into an absolute time of day in whole seconds. A single value
		// over 3.5 seconds means every tick after the refresh counts down to the same deadline.
		page.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(page.ETA)) expiries.Add((long)Math.Round((DateTime.Now + page.ETA).TimeOfDay.TotalSeconds)); };
		Pump(3.5);
		Assert.Single(expiries);

		MessagingCenter.Send<SystemsPage, SellaNex.Data.WSData>(null, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, new SellaNex.Data.WSData()); // a bind
		Until(() => Shown($"[alert] {"Info"._()}: {"SystemAdded"._()}") && !page.HasOTP);
		Screen.Tap("Ok");
		Wait(root.Navigation.PopAsync()); // a page left hears the binds no more
		MessagingCenter.Send<SystemsPage, SellaNex.Data.WSData>(null, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, new SellaNex.Data.WSData());
		Pump(0.5);
		Assert.DoesNotContain("[alert]", Screen.Outline());
	}

	[Fact]
	public void WalkTestListsTheLoopSirensAndUntestingUndoesTheCompletion()
	{
		LogIn("installer");
		// The walk test is built on the new PanelsVM's SelectedItem and on the zone named Zone 1
		// Offices only. Zones are fetched first through FetchAll.
		var panel = new PanelsVM(LoadedSystem(101)).SelectedItem;
		var zones = new ZonesVM(panel, false);
		Wait(((AsyncCommand)zones.FetchAll).ExecuteAsync());
		var walktest = new WalktestVM(panel, zones.Zones.Where(z => z.Name == "Zone 1 Offices").ToList());
		var outputs = walktest.GroupedPoints.SelectMany(g => g).ToList();
		Assert.Contains(outputs, p => p.Name == "Siren hall");

		int completions = 0;
		// Only changes where TestComplete turns true are counted, so the completion must be raised
		// exactly once.
		walktest.PropertyChanged += (s, e) => completions += e.PropertyName == nameof(walktest.TestComplete) && walktest.TestComplete ? 1 : 0;
		Wait(((AsyncCommand<bool?>)outputs.Last().ChangeOutputCommand).ExecuteAsync(true));
		Until(() => outputs.Last().OutputOn);
		foreach (var p in outputs) // the last one's output is on: swiped as tested, it goes off and the point is moved once
			Wait(((AsyncCommand<WalktestFirePointVM>)walktest.TestedCommand).ExecuteAsync(p));
		Until(() => walktest.TestComplete);
		Pump(0.5);
		Assert.Equal(1, completions);
		// Untesting one point must clear TestComplete at once, without pumping.
		walktest.UntestCommand.Execute(outputs[0]);
		Assert.False(walktest.TestComplete);
	}

	// Issue 11: the alarm badge's peek rows come from EventsPeekPopup.xaml; a user without an avatar gets the default photo
	[Fact]
	public void AlarmPeekListsTheAlarmEventsAndAUserWithoutAvatarGetsTheDefaultPhoto()
	{
		LogIn("supervisor", false);
		var page = OpenSystemsPage();
		page.PeekAlarmEventsCommand.Execute(null);
		Until(() => Shown("Fire alarm - Smoke office"));
		// The top popup's rows must hold only the alarm event.
		Assert.Equal(new[] { "Fire alarm - Smoke office" }, Rows(PopupNavigation.Instance.PopupStack.Last()));
		CloseDialogsAndPopups();

		var profile = new ProfilePage();
		Wait(page.Navigation.PushAsync(profile));
		Until(() => profile.ViewModel.Avatar != null);
		Assert.True(Wait(App.API.GetAvatarAsync()).Item1.Successful);
	}

	[Fact]
	public void MapPinsTheCustomersSystemsAndAFailedCallShowsItsError()
	{
		LogIn("installer", false);
		var map = new MapPage();
		Wait(root.Navigation.PushAsync(map));
		Until(() => Shown("pins: Plant North @"));
		server.Store.ExpireTokens(dead: true); // the renewal is refused: the client is no longer initialised
		// The reload task is kept and awaited only after its error alert has been dismissed.
		var reload = ((AsyncCommand<bool?>)map.ReloadCommand).ExecuteAsync(false);
		Until(() => Shown($"[alert] {"Error"._()}: Error loading map"));
		Screen.Tap("Ok");
		Wait(reload);
		Wait(((AsyncCommand<bool?>)map.ReloadCommand).ExecuteAsync(false)); // the next call throws
		Until(() => Shown($"[alert] {"Error"._()}: API Not Initialized"));
	}

	[Fact]
	public void PlantMapShowsItsFirstMapAndAFailedForcedDownloadLeavesWithItsError()
	{
		LogIn("installer", false);
		var system = LoadedSystem(101);
		// SystemMapPage is pushed on a Shell made the main page, since it reaches Shell.Current.
		var shell = ShowShell();
		var map = new SystemMapPage(system);
		Wait(shell.Navigation.PushAsync(map));
		Until(() => Shown("== SystemMapPage: Plant North =="));

		Wait(Task.Run(server.Dispose)); // the cloud can't be reached: the download fails
		// Errors are counted before the forced download, so the final check shows the failure
		// surfaced as an alert without adding to Dispatcher.Errors.
		int errors = Dispatcher.Errors.Count;
		var forced = ((AsyncCommand)map.ForceDownloadCommand).ExecuteAsync();
		Until(() => Shown("[alert]"));
		// Yes answers the confirmation before the download is tried.
		Screen.Tap("Yes"._());
		Until(() => Shown("SysMapLoadingError"._()));
		Screen.Tap("Ok");
		Wait(forced);
		Pump(0.5);
		Assert.Equal(errors, Dispatcher.Errors.Count);
		// After the error, the map page has left the screen.
		Assert.NotSame(map, Screen.CurrentPage);
	}
}
