using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PriviRo;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using PriviRo.ViewModels.Lists;
using PriviRo.Views;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// What the pages reload on and what the panels report: the cloud stand-in (in-process) pushes it on the WebSocket that
// SystemsPage listens to and hands on to the other pages.
[Collection("App")]
public class CloudPushTests : AppPageTests
{
	NavigationPage nav;

	public CloudPushTests() : base("privi-push", null) { }

	// Logs in as installer and shows SystemsPage, which opens the WebSocket; returns system 101.
	FireSystemVM ShowSystems()
	{
		Screen.Attach();
		var app = new App();
		Application.Current = app;
		var api = AppPageTests.LogIn(server, "installer");
		app.MainPage = nav = new NavigationPage(new SystemsPage());
		// Both conditions are needed: the pushes in these tests arrive only over the WebSocket, so
		// a test that acts once the list is loaded but before the socket is up could miss them.
		Until(() => SystemsVM.Instance.FireSystemVMById(101) != null && api.IsWSCommunicationOk, 20);
		// Clears any popup left by login so that later page pushes and taps are not made behind
		// it.
		Wait(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync());
		return SystemsVM.Instance.FireSystemVMById(101);
	}

	[Fact]
	public void TestReportsPageShowsARequestedReportAndAnUploadByThemselves()
	{
		var system = ShowSystems();
		var page = new TestReportsPage(new ObservableCollection<string> { system.Name }, system);
		Wait(nav.PushAsync(page));
		Until(() => page.ViewModel.Reports.Count == 1, 20);
		// The date before the request is kept so the next wait detects a change, not a particular
		// value.
		string before = page.ViewModel.LastSystemReportDateTime;

		Wait(page.ViewModel.RequestReportCommand.ExecuteAsync());
		Until(() => page.ViewModel.LastSystemReportDateTime != before, 20);

		// The upload goes through the API, not the page, so the list can only grow through the
		// push.
		var upload = App.API.UploadDeviceCheckListAsync(101, DateTime.Today, DateTime.Today, "Sounders checked", new[] { ((Stream)new MemoryStream(new byte[] { 1 }), "sounders.jpg") });
		Assert.True(Wait(upload).Item1.Successful); // as NewTestReportPage sends it
		Until(() => page.ViewModel.Reports.Any(r => r.Description == "Sounders checked"), 20);
	}

	[Fact]
	public void EnrollAndCustomerPagesFollowABindAndAnUnbind()
	{
		ShowSystems();
		var enroll = new EnrollInstallerPage();
		Wait(nav.PushAsync(enroll));
		Until(() => enroll.ViewModel.Systems.Any(s => s.Id == 102), 20);

		// After the bind, system 102 must drop out of the enroll list by push alone; the test
		// never refreshes it.
		Assert.True(Wait(App.API.SetCustomerDeviceAsync(102, 31)).Successful); // as UserBindingPage binds the picked customer
		Until(() => !enroll.ViewModel.Systems.Any(s => s.Id == 102), 20);

		var customers = new CustomersLVM();
		Wait(customers.FetchAllOperation.Execute());
		customers.ActiveElement = customers.Elements.Single(c => c.Id == 31);
		Wait(nav.PushAsync(new CustomerDetailPage(customers)));
		// The unbind runs on customer 31's detail page, and the bound list must shrink without a
		// refetch.
		Wait(((AsyncCommand)customers.ActiveElement.BoundSystems.Single(s => s.Id == 102).UnbindCommand).ExecuteAsync());
		Until(() => !customers.ActiveElement.BoundSystems.Any(s => s.Id == 102), 20);
	}

	// Shows SystemsPage and prepares the walk test of system 101's "Zone 1 Offices" as the zones page selects it.
	WalktestVM WalkTestOfOffices(out FireZoneVM zone)
	{
		var system = ShowSystems();
		Wait(system.LoadSystemData());
		var panel = new PanelsVM(system).SelectedItem;
		var zones = new ZonesVM(panel, false);
		Wait(((AsyncCommand)zones.FetchAll).ExecuteAsync());
		zone = zones.Zones.Single(z => z.Name == "Zone 1 Offices");
		// Only zones flagged here go into the WalktestVM, through the Where below.
		zone.SelectedForWalktest = true;
		return new WalktestVM(panel, zones.Zones.Where(z => z.SelectedForWalktest).ToList());
	}

	[Fact]
	public void WalkTestMarksAWalkedPointTested()
	{
		var walktest = WalkTestOfOffices(out _);
		// Constructed only so that it subscribes; it is never shown.
		new WalktestRunPage(walktest); // hears the walked points from SystemsPage
		string warning = null;
		walktest.OnVMMessage += (type, message) => warning = message;
		Wait(walktest.RunTestsAsync()); // as the page starts it: the zone goes in test
		// Throws unless the walk test has exactly one group holding exactly one point.
		var point = walktest.GroupedPoints.Single().Single();

		using var http = new HttpClient();
		var walked = new FormUrlEncodedContent(new Dictionary<string, string> { ["system"] = "101", ["point"] = point.UId.ToString() });
		// Reports the walked point to the panel side of the server, which pushes it back over the
		// WebSocket.
		Assert.True(Wait(http.PostAsync(server.BaseUrl + "/panel/walk", walked)).IsSuccessStatusCode);
		Until(() => point.OutputTested, 20);

		Wait(((AsyncCommand<WalktestFirePointVM>)walktest.OutputOffCommand).ExecuteAsync(point));
		Until(() => walktest.TestComplete, 20);
		// The handler above sets this on any VM message, so null means none was raised.
		Assert.Null(warning); // the output of the module's point went off
	}

	[Fact]
	public void WalkTestPageLeavesAndReleasesWhenItsZoneIsPutOutOfTest()
	{
		var walktest = WalkTestOfOffices(out var zone);
		var shell = ShowShell();
		Wait(shell.Navigation.PushAsync(new WalktestRunPage(walktest)));
		// KeepScreenOn is part of the wait because the page turns it on when the test starts; the
		// last asserts check that it is released.
		Until(() => walktest.WalktestStarted && Xamarin.Essentials.DeviceDisplay.KeepScreenOn, 20);

		Assert.True(Wait(zone.SetTestAsync(false))); // put out of test from elsewhere
		Until(() => Screen.Outline().Contains("ZonePutOutOfTest"._()), 20);
		Screen.Tap("Ok");
		Until(() => !(Screen.CurrentPage is WalktestRunPage));
		Assert.False(Xamarin.Essentials.DeviceDisplay.KeepScreenOn);
		// The flyout must be usable again once the page has left.
		Assert.Equal(FlyoutBehavior.Flyout, shell.FlyoutBehavior);
	}
}
