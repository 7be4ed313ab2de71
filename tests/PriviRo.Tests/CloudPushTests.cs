using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PriviRo;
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
public class CloudPushTests : IDisposable
{
	readonly CloudServer.Server server = new CloudServer.Server();
	NavigationPage nav;

	public CloudPushTests()
	{
		server.Start();
		Xamarin.Essentials.FileSystem.AppDataDirectory = Directory.CreateTempSubdirectory("privi-push").FullName;
	}

	public void Dispose()
	{
		App.API?.Dispose();
		App.API = null;
		server.Dispose();
	}

	static void Until(Func<bool> condition)
	{
		var end = DateTime.UtcNow.AddSeconds(20);
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < end, "timed out");
			Screen.RunUntilIdle(TimeSpan.FromMilliseconds(100));
		}
	}

	static T Await<T>(Task<T> task) { Until(() => task.IsCompleted); return task.Result; }
	static void Await(Task task) => Await(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }));

	// Logs in as installer and shows SystemsPage, which opens the WebSocket; returns system 101.
	FireSystemVM ShowSystems()
	{
		Screen.Attach();
		var app = new App();
		Application.Current = app;
		var api = AppPageTests.LogIn(server, "installer");
		app.MainPage = nav = new NavigationPage(new SystemsPage());
		Until(() => SystemsVM.Instance.FireSystemVMById(101) != null && api.IsWSCommunicationOk);
		Await(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync());
		return SystemsVM.Instance.FireSystemVMById(101);
	}

	[Fact]
	public void TestReportsPageShowsARequestedReportAndAnUploadByThemselves()
	{
		var system = ShowSystems();
		var page = new TestReportsPage(new ObservableCollection<string> { system.Name }, system);
		Await(nav.PushAsync(page));
		Until(() => page.ViewModel.Reports.Count == 1);
		string before = page.ViewModel.LastSystemReportDateTime;

		Await(page.ViewModel.RequestReportCommand.ExecuteAsync());
		Until(() => page.ViewModel.LastSystemReportDateTime != before);

		var upload = App.API.UploadDeviceCheckListAsync(101, DateTime.Today, DateTime.Today, "Sounders checked", new[] { ((Stream)new MemoryStream(new byte[] { 1 }), "sounders.jpg") });
		Assert.True(Await(upload).Item1.Successful); // as NewTestReportPage sends it
		Until(() => page.ViewModel.Reports.Any(r => r.Description == "Sounders checked"));
	}

	[Fact]
	public void EnrollAndCustomerPagesFollowABindAndAnUnbind()
	{
		ShowSystems();
		var enroll = new EnrollInstallerPage();
		Await(nav.PushAsync(enroll));
		Until(() => enroll.ViewModel.Systems.Any(s => s.Id == 102));

		Assert.True(Await(App.API.SetCustomerDeviceAsync(102, 31)).Successful); // as UserBindingPage binds the picked customer
		Until(() => !enroll.ViewModel.Systems.Any(s => s.Id == 102));

		var customers = new CustomersLVM();
		Await(customers.FetchAllOperation.Execute());
		customers.ActiveElement = customers.Elements.Single(c => c.Id == 31);
		Await(nav.PushAsync(new CustomerDetailPage(customers)));
		Await(((AsyncCommand)customers.ActiveElement.BoundSystems.Single(s => s.Id == 102).UnbindCommand).ExecuteAsync());
		Until(() => !customers.ActiveElement.BoundSystems.Any(s => s.Id == 102));
	}

	[Fact]
	public void WalkTestMarksAWalkedPointTested()
	{
		var system = ShowSystems();
		Await(system.LoadSystemData());
		var panel = new PanelsVM(system).SelectedItem;
		var zones = new ZonesVM(panel, false);
		Await(((AsyncCommand)zones.FetchAll).ExecuteAsync());
		zones.Zones.Single(z => z.Name == "Zone 1 Offices").SelectedForWalktest = true;
		var walktest = new WalktestVM(panel, zones.Zones.Where(z => z.SelectedForWalktest).ToList());
		new WalktestRunPage(walktest); // hears the walked points from SystemsPage
		string warning = null;
		walktest.OnVMMessage += (type, message) => warning = message;
		Await(walktest.RunTestsAsync()); // as the page starts it: the zone goes in test
		var point = walktest.GroupedPoints.Single().Single();

		using var http = new HttpClient();
		var walked = new FormUrlEncodedContent(new Dictionary<string, string> { ["system"] = "101", ["point"] = point.UId.ToString() });
		Assert.True(Await(http.PostAsync(server.BaseUrl + "/panel/walk", walked)).IsSuccessStatusCode);
		Until(() => point.OutputTested);

		Await(((AsyncCommand<WalktestFirePointVM>)walktest.OutputOffCommand).ExecuteAsync(point));
		Until(() => walktest.TestComplete);
		Assert.Null(warning); // the output of the module's point went off
	}
}
