/*
 * Drives the view models directly, with no pages, against a cloud server started for each test.
 * LogIn builds a TalmenexAPI on the server's URLs, logs in, stores the client and the user in
 * App.API and App.CurrentUser, and opens the WebSocket, so it must run before any view model is
 * made. Until pumps the dispatcher queue, which lets WebSocket echoes reach the view models here.
 * Several tests dispose the server partway through to check that a failed read leaves the view
 * model's data as it was.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PriviRo;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using PriviRo.ViewModels.Lists;
using SellaNex;
using SellaNex.Data;
using Xamarin.Forms.Internals;
using Xunit;

// The view models as the pages drive them, against the cloud stand-in started in-process.
[Collection("App")]
public class ViewModelJobsTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own server and seed data.
	/// </summary>
	readonly CloudServer.Server server = new CloudServer.Server();

	public ViewModelJobsTests()
	{
		server.Start();
	}

	public void Dispose()
	{
		// App.API is static and shared by the App collection, and clearing it keeps the next test
		// from using the client of a disposed server.
		App.API?.Dispose();
		App.API = null;
		server.Dispose();
	}

	// Logs in as LoginPage does (LoginPage.xaml.cs), opens the WebSocket as SystemsPage does, and sets App.API.
	async Task LogIn(string user, string password)
	{
		var api = new TalmenexAPI(server.BaseUrl + "/rest", "ws" + server.BaseUrl.Substring(4) + "/ws", server.BaseUrl + "/data", server.BaseUrl + "/push",
			CloudContext.FIRE, "", App.APP_NAME, "", App.API_CLIENT_APP);
		var (header, connected) = await api.InitAPIAsync(user, password, "PriviRo-test", "test", "test device", App.API_CLIENT_APP, "1.0", "Android 14");
		Assert.True(connected, header.ErrMsg);
		App.API = api;
		var (h, userInfo) = await api.GetUserInfoAsync();
		Assert.True(h.Successful, h.ErrMsg);
		App.CurrentUser = userInfo;
		// Without the WebSocket, the echoes that the zone tests wait for never arrive.
		Assert.True(await api.WSOpenConnection());
	}

	// Pumps the main-thread queue until the condition holds.
	static async Task Until(Func<bool> condition, int timeoutMs = 10000)
	{
		var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
		while (!condition())
		{
			// Fails the test when the time runs out instead of looping forever; the default limit
			// is ten seconds.
			Assert.True(DateTime.UtcNow < end, "timed out");
			// Runs the work queued for the main thread, so handlers posted there can apply
			// changes, then yields for 20 ms.
			Dispatcher.RunPending();
			await Task.Delay(20);
		}
	}

	[Fact]
	public async Task InstallerSeesSystemsOfTheBoundCustomer()
	{
		await LogIn("installer", "installer123");
		var vm = new SystemsVM();

		await ((AsyncCommand)vm.FetchAll).ExecuteAsync();

		// The entries for all customers and all systems are filtered out, leaving only the seeded
		// ones.
		Assert.Equal(new[] { "Acme Srl" }, vm.Customers.Where(c => c != SystemsVM.AllCustomersCustomer).Select(c => c.Company));
		Assert.Equal(new[] { "Plant North" }, vm.Systems.Where(s => s != SystemsVM.AllSystemsSystem).Select(s => s.Name));
		Assert.Equal(101u, vm.SelectedSystem.Id);
		// FireSystemVMById also finds system 102, which is not in the filtered Systems list, and
		// only one system is bound.
		Assert.NotNull(vm.FireSystemVMById(102));
		Assert.Single(vm.GetAllBoundSystems());

		await vm.UpdateBadges();
		int alarms = vm.AlarmCounter;
		Assert.True(alarms > 0);
		server.Dispose(); // the counts can't be read: the badges keep theirs
		await vm.UpdateBadges();
		Assert.Equal(alarms, vm.AlarmCounter);
	}

	[Fact]
	public async Task TestReportsListTheChecklistsAndTemplatesAndAFailedListLeavesTheReports()
	{
		await LogIn("installer", "installer123");
		var systems = new SystemsVM();
		await ((AsyncCommand)systems.FetchAll).ExecuteAsync();
		var reports = new TestReportsLVM(systems.FireSystemVMById(101));
		await reports.FetchAllCommand.ExecuteAsync();
		// The templates are waited for with Until rather than read right after the command
		// returns.
		await Until(() => reports.Templates.Count == 2);
		Assert.Equal("April checklist", reports.Reports.Single().Description);

		string template = null;
		// The event passes the downloaded file's name, which must match the selected template.
		reports.TemplateDownloaded += (download, filename) => template = filename;
		reports.SelectedTemplate = "Checklist_yearly.docx";
		await reports.DownloadTemplateCommand.ExecuteAsync();
		Assert.Equal("Checklist_yearly.docx", template);

		server.Dispose(); // the list can't be read
		await reports.FetchAllCommand.ExecuteAsync();
		// The failed fetch still ends with IsBusy false and keeps the one report already listed.
		Assert.False(reports.IsBusy);
		Assert.Single(reports.Reports);
	}

	[Fact]
	public async Task SupervisorSeesItsSystemsWithoutTheCustomerPicker()
	{
		await LogIn("supervisor", "supervisor123");
		var vm = new SystemsVM();

		await ((AsyncCommand)vm.FetchAll).ExecuteAsync();

		// A supervisor gets no customers, not even the all-customers entry, while its Systems list
		// starts with the all-systems entry.
		Assert.Empty(vm.Customers);
		Assert.Equal(new[] { SystemsVM.AllSystemsSystem.Name, "Plant North" }, vm.Systems.Select(s => s.Name));
		Assert.Equal(101u, vm.SelectedSystem.Id);
	}

	// Opens a system's zones as SystemsPage -> SystemDetailPage -> PanelsPage -> ZonesPage do.
	static async Task<ZonesVM> OpenZones(uint systemId)
	{
		// Called only after LogIn, which sets App.API and the current user.
		var systems = new SystemsVM();
		await ((AsyncCommand)systems.FetchAll).ExecuteAsync();
		var system = systems.FireSystemVMById(systemId);
		await system.LoadSystemData();
		// Opens the zones of the panel that PanelsVM starts with selected.
		var zones = new ZonesVM(new PanelsVM(system).SelectedItem);
		await ((AsyncCommand)zones.FetchAll).ExecuteAsync();
		return zones;
	}

	[Fact]
	public async Task ZoneBypassReachesTheCloudAndItsEchoChangesTheZone()
	{
		await LogIn("installer", "installer123");
		var zone = (await OpenZones(101)).Zones.First(z => z.Name == "Zone 1 Offices");
		Assert.False(zone.Bypassed);
		string error = null;
		zone.OnVMMessage = (type, message) => error = message;

		await ((AsyncCommand<bool?>)zone.ChangeBypassedCommand).ExecuteAsync(null);

		Assert.Null(error);
		// The command returns as soon as the request is sent, so the zone stays busy and unchanged
		// until Until pumps in the WebSocket echo.
		Assert.True(zone.IsBusy);
		await Until(() => zone.Bypassed && !zone.IsBusy);
	}

	[Fact]
	public async Task ZoneBypassOnAnOfflineSystemReportsTheErrorAndLeavesTheZone()
	{
		await LogIn("installer", "installer123");
		var zone = (await OpenZones(102)).Zones.First(z => z.Name == "Zone 1 Dock");
		var messages = new System.Collections.Generic.List<ViewMessage>();
		zone.OnVMMessage = (type, message) => messages.Add(type);

		await ((AsyncCommand<bool?>)zone.ChangeBypassedCommand).ExecuteAsync(null);

		// An offline system gets exactly one ERROR message and no echo, so the zone is no longer
		// busy and keeps its Bypassed state.
		Assert.Equal(new[] { ViewMessage.ERROR }, messages);
		Assert.False(zone.IsBusy);
		Assert.True(zone.Bypassed);
	}

	[Fact]
	public async Task NewCustomerIsCreatedAndListed()
	{
		await LogIn("installer", "installer123");
		var customers = new CustomersLVM();
		await customers.FetchAllOperation.Execute();
		// The seed holds one customer for the installer.
		Assert.Single(customers.Elements);

		await customers.OpenNewOperation.Execute();
		customers.ActiveElement.Firstname = "Gino";
		customers.ActiveElement.Lastname = "Bianchi";
		customers.ActiveElement.Company = "Bianchi Spa";
		customers.ActiveElement.Email = "gino@bianchi.test";
		// CreateOperation returns false on success, and the created customer receives its cloud
		// id.
		Assert.False(await customers.CreateOperation.Execute()); // no error
		Assert.NotEqual(0u, customers.ActiveElement.Id);

		var again = new CustomersLVM();
		await again.FetchAllOperation.Execute();
		// A fresh list reads the new customer back from the cloud, shown as "Company - First
		// Last".
		Assert.Contains(again.Elements, c => c.DisplayName == "Bianchi Spa - Gino Bianchi");
		Assert.Contains(again.Elements, c => c.Company == "Acme Srl" && c.FirstBoundDevice == "Plant North");

		// DeleteOperation also returns false on success, and the customer is removed from the
		// list.
		Assert.False(await again.DeleteOperation.Execute(again.Elements.Single(c => c.Company == "Bianchi Spa"))); // the customer handed on
		Assert.DoesNotContain(again.Elements, c => c.Company == "Bianchi Spa");
	}
}
