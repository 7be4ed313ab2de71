/*
 * Calls the TalmenexAPI cloud client directly against an in-process CloudServer.Server, one Fact
 * per job: sign-in and token resume, events and counters, object commands, polls, customers,
 * calendar, binary replies, checklists, panel files and other library calls. CloudFixture starts
 * one server for the whole class through IClassFixture and disposes it after the class's tests, so
 * changes that one test makes to the store stay visible to tests run after it. Api and Connect
 * build a new client on each call and sign it in synchronously. Listen attaches its message
 * handler before opening the WebSocket so that echoes of the commands sent afterwards are caught.
 */
using SellaNex;
using SellaNex.Data;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PriviRo.Tests
{
	// The fire cloud stand-in, started once for the cloud job tests
	public sealed class CloudFixture : IDisposable
	{
		/// <summary>
		/// xUnit builds the fixture once for CloudJobsTests and calls Dispose after the class's
		/// last test, so this server lives across all of them.
		/// </summary>
		public readonly CloudServer.Server Server = new CloudServer.Server();

		public CloudFixture() { Server.Start(); }

		/// <summary>
		/// By default signs in as the installer and drops the header and result of the sign-in.
		/// </summary>
		public TalmenexAPI Api(string user = "installer", string password = "installer123") => Connect(user, password).api;

		/// <summary>
		/// Returns the client even when InitAPI fails, so a test can inspect the header and
		/// Initialized after a refused sign-in.
		/// </summary>
		public (TalmenexAPI api, ReplyHeader header, bool ok) Connect(string user, string password)
		{
			var api = NewApi();
			var (header, ok) = api.InitAPI(user, password, "PriviRo-test", "test device", "xunit", "PriviRo", "1.0", "Linux");
			return (api, header, ok);
		}

		public TalmenexAPI NewApi() => new TalmenexAPI(Server.BaseUrl + "/rest", "ws://127.0.0.1:" + Server.Port + "/ws", Server.BaseUrl + "/data", Server.BaseUrl + "/push", CloudContext.FIRE, "", "PriviRo", "", "PriviRoTest");

		public void Dispose() => Server.Dispose();
	}

	// One test per job of the cloud client (TalmenexAPI) against the stand-in
	public class CloudJobsTests : IClassFixture<CloudFixture>
	{
		readonly CloudFixture cloud;
		public CloudJobsTests(CloudFixture cloud) { this.cloud = cloud; }

		// Opens the WebSocket and returns the first message that matches
		static async Task<(TalmenexAPI api, Task<WSResponse> message)> Listen(TalmenexAPI api, Func<WSResponse, bool> match)
		{
			// TrySetResult keeps only the first match and ignores later ones. The handler stays
			// attached for the client's life.
			var tcs = new TaskCompletionSource<WSResponse>();
			// Attaching before the socket opens means no message that arrives after the connection
			// opens is lost.
			api.OnWSResponse += r => { if (match(r)) tcs.TrySetResult(r); };
			Assert.True(await api.WSOpenConnection());
			// WaitAsync faults with TimeoutException when nothing matches within 10 seconds, so a
			// missing message fails the test instead of hanging it.
			return (api, tcs.Task.WaitAsync(TimeSpan.FromSeconds(10)));
		}

		[Fact]
		public void LogInWithUserAndPasswordAndRefuseAWrongPassword()
		{
			var (api, header, ok) = cloud.Connect("installer", "installer123");
			Assert.True(ok && api.Initialized && header.Successful);
			Assert.True(api.UserInfo.User.IsInstaller);

			(api, header, ok) = cloud.Connect("installer", "wrong");
			// A refused password leaves the client uninitialised, and the header reports
			// AUTHFAILED.
			Assert.False(ok || api.Initialized);
			Assert.Equal(ErrorCode.AUTHFAILED, header.StatusCode);
		}

		[Fact]
		public void ResumeWithATokenRenewingItOnceWhenExpired()
		{
			// The supervisor's token is resumed on a new client through the token overload of
			// InitAPI, which reports the USER role.
			string token = cloud.Api("supervisor", "supervisor123").UserToken;
			var resumed = cloud.NewApi();
			Assert.True(resumed.InitAPI("PriviRo-test", token));
			Assert.Equal(APIRole.USER, resumed.Authenticate.role_ttl.role);

			cloud.Server.Store.ExpireTokens(); // a call renews the token and is retried
			Assert.True(resumed.UserInfo.replyHeader.Successful);
			// The retried call has renewed the token, so UserToken differs from the one resumed.
			Assert.NotEqual(token, resumed.UserToken);

			cloud.Server.Store.ExpireTokens(); // the resume itself renews
			var again = cloud.NewApi();
			Assert.True(again.InitAPI("PriviRo-test", resumed.UserToken));
			Assert.NotEqual(resumed.UserToken, again.UserToken);

			Assert.False(cloud.NewApi().InitAPI("PriviRo-test", "unknown"));

			cloud.Server.Store.ExpireTokens(dead: true); // the renewal itself is refused: the call fails once, not again and again
			Assert.Equal(ErrorCode.TOKENEXPIRED, again.UserInfo.replyHeader.StatusCode);
			Assert.False(again.Initialized);
		}

		[Fact]
		public async Task ALongRequestKeepsItsOwnTimeoutWhileShortOnesRun()
		{
			var slow = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); // answers after 3 s, as a snapshot can
			slow.Start();
			// One-shot HTTP server: it reads the request, waits three seconds and writes an empty
			// 200 that closes the connection.
			_ = Task.Run(async () =>
			{
				using var client = await slow.AcceptTcpClientAsync();
				var stream = client.GetStream();
				await stream.ReadAsync(new byte[4096]);
				await Task.Delay(3000);
				await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
			});
			var api = cloud.Api();
			// A client Timeout of 1 would end the three-second wait, so the snapshot succeeding
			// shows that its own value of 10 governed it. The short UserInfo call made meanwhile
			// must succeed too.
			api.Timeout = 1;
			var snapshot = api.HttpRequestAsync("http://127.0.0.1:" + ((System.Net.IPEndPoint)slow.LocalEndpoint).Port + "/", System.Net.Http.HttpMethod.Get, null, 10);
			Assert.True(api.UserInfo.replyHeader.Successful);
			Assert.True((await snapshot).IsSuccessStatusCode);
			slow.Stop();
		}

		[Fact]
		public void UserInfoAndPrivacyWritesAreSeenByTheNextRead()
		{
			var api = cloud.Api("supervisor", "supervisor123");
			var user = api.UserInfo.User;
			Assert.True(user.IsSupervisor);
			// A city written through SetUserInfo must be read back by the next UserInfo.
			user.City = "Asti";
			Assert.True(api.SetUserInfo(user).Successful);
			Assert.Equal("Asti", api.UserInfo.User.City);

			// The user's accepted revision starts below the current one. After SetUserPrivacy the
			// two are equal.
			int revision = api.GetPrivacyRevision().privacyRevision;
			Assert.True(user.Privacy < revision);
			Assert.True(api.SetUserPrivacy((uint)revision).Successful);
			Assert.Equal(revision, api.UserInfo.User.Privacy);
		}

		[Fact]
		public void SystemsTreeFollowsTheFilterAndTheRole()
		{
			// The installer's default filter returns both systems, 101 online and 102 dead, with
			// Zones left null rather than empty.
			var (header, systems) = cloud.Api().GetDevicesExtended(FireDeviceFilter.INFO_DEFAULT_INSTALLER);
			Assert.True(header.Successful);
			Assert.Equal(new uint[] { 101, 102 }, systems.Select(s => s.Id).OrderBy(i => i));
			Assert.True(systems.First(s => s.Id == 101).IsOnline && systems.First(s => s.Id == 102).IsDead);
			Assert.Null(systems[0].Panels[0].Zones);

			ulong point = SellaNexHelper.ComposePointUId(101, 1, 1, 3);
			// Filtering by one point uid returns one system, panel and loop holding only that
			// point, and an empty zone list.
			var one = cloud.Api().GetDevicesExtended(FireDeviceFilter.ALL, pointUIds: new[] { point }).result;
			var panel = Assert.Single(Assert.Single(one).Panels);
			Assert.Equal(point, Assert.Single(Assert.Single(panel.Loops).Points).UId);
			Assert.Empty(panel.Zones);

			// The supervisor sees only system 101.
			Assert.Equal(101u, Assert.Single(cloud.Api("supervisor", "supervisor123").GetDevicesExtended(FireDeviceFilter.ALL).result).Id);
		}

		[Fact]
		public void EventsPageNewestFirstAndCountersFollowTheStore()
		{
			var api = cloud.Api();
			// Events come newest first. The next page starts at the first page's last id minus
			// one, so its first id is lower than that last id.
			var first = api.GetFireDeviceEvents(101, false, limit: 2).devices;
			Assert.Equal(2, first.Length);
			Assert.True(first[0].Id > first[1].Id);
			var next = api.GetFireDeviceEvents(101, false, startId: first[1].Id - 1, limit: 2).devices;
			Assert.True(next[0].Id < first[1].Id);
			Assert.Equal(new[] { 5004ul }, api.GetFireDeviceEvents(101, true, eventClass: EventClass.ALARMS_SABOTAGE).devices.Select(e => e.Id));

			var active = api.CountActiveEvents(new uint[] { 101 }).events;
			Assert.Equal((1u, 1u, 0u), (active.Alarms, active.Fault, active.Disable));

			// A training event becomes the newest, with category CLOUD_FORMAZIONE and notes, and
			// raises the cloud counter until ResetCounters clears the CLOUD class.
			Assert.True(api.CreateCustomDeviceEvent(101, EventType.TRAINING, "Evacuation drill", "All out in 4 min").Successful);
			var created = api.GetFireDeviceEvents(101, false, limit: 1).devices[0];
			Assert.Equal((WSDataCategory.CLOUD_FORMAZIONE, "Evacuation drill", true), (created.Category, created.Description, created.HasNotes));
			Assert.True(api.CountNewDeviceEvents(101).Item2[0].CloudCounter > 0);

			Assert.True(api.ResetCounters(101, EventClass.CLOUD).Successful);
			Assert.Equal(0u, api.CountNewDeviceEvents(101).Item2[0].CloudCounter);
		}

		[Fact]
		public void NotesAreAddedAndSignTheirEvents()
		{
			var api = cloud.Api();
			// Adding a signed note to event 5003 returns 1 as eventId, and the event then passes
			// the signed-and-noted filter. An unknown event id gives BADPARAMETER.
			Assert.Equal(1u, api.AddDeviceEventNote(101, "Input replaced", true, new ulong[] { 5003 }).eventId);
			var note = api.GetDeviceEventNotes(5003).events.Last();
			Assert.Equal(("Input replaced", true, "Ina"), (note.Note, note.Signed, note.Firstname));
			var ev = api.GetFireDeviceEvents(101, false, signed: Tristate.TRUE, notes: Tristate.TRUE).devices;
			Assert.Contains(ev, e => e.Id == 5003);
			Assert.Equal(ErrorCode.BADPARAMETER, api.GetDeviceEventNotes(5002_000).header.StatusCode);
		}

		[Fact]
		public async Task ObjectCommandChangesTheObjectAndIsEchoedOnTheWebSocket()
		{
			// Listens for a DISABLE alert before excluding zone 2 of panel 1. The echo must carry
			// that zone's uid, and the zone must read back as bypassed.
			var (api, alert) = await Listen(cloud.Api(), r => r.Type == WSResponseType.ALERT && r.Data.Category == WSDataCategory.DISABLE);
			var (header, done) = await api.FireSetObjectStatusAsync(101, 1, FireItem.ZONE, 2, FireObjectOperation.EXCLUSION, FireObjectValue.EXCLUDE);
			Assert.True(header.Successful && done);
			var echo = (await alert).Data;
			Assert.Equal((101u, false, SellaNexHelper.ComposeZoneUId(101, 1, 2)), (echo.Device_Id, echo.IsRestore, echo.ZoneUId_FromAlert));
			var zone = api.GetDevicesExtended(FireDeviceFilter.INFO_ZONES, zoneUIds: new[] { echo.ZoneUId_FromAlert }).result[0].Panels[0].Zones.Single();
			Assert.True(zone.Bypassed);

			// The dead system 102 answers RPCCONNERROR, and zone 99 on the online system answers
			// BADPARAMETER.
			Assert.Equal(ErrorCode.RPCCONNERROR, api.FireSetObjectStatus(102, 1, FireItem.ZONE, 1, FireObjectOperation.EXCLUSION, FireObjectValue.INCLUDE).header.StatusCode);
			Assert.Equal(ErrorCode.BADPARAMETER, api.FireSetObjectStatus(101, 1, FireItem.ZONE, 99, FireObjectOperation.EXCLUSION, FireObjectValue.INCLUDE).header.StatusCode);
			// Dispose ends the client and its WebSocket.
			api.Dispose();
		}

		[Fact]
		public async Task PollIsAnsweredOnTheWebSocket()
		{
			var (api, poll) = await Listen(cloud.Api(), r => r.Type == WSResponseType.EVENT && r.Data.Category == WSDataCategory.STATUS);
			Assert.True(await api.WSSendKeepAliveAsync()); // "@" keeps the socket open
			// The points poll of panel 1 is answered on the socket as a STATUS event with seven
			// points and no zones. System 102 answers RPCCONNERROR.
			Assert.True((await api.RequestPollAsync(101, PollType.STATUS_UPDATE, 1, FireItem.POINT)).Successful);
			var data = (await poll).Data;
			Assert.Equal(SellaNexHelper.ComposePanelUId(101, 1), data.PanelUId);
			Assert.Equal(7, data.InnerData.Points.Length);
			Assert.Empty(data.InnerData.Zones);
			Assert.Equal(ErrorCode.RPCCONNERROR, api.RequestPoll(102, PollType.STATUS_UPDATE).StatusCode);
			api.Dispose();
		}

		[Fact]
		public void CustomersAreCreatedBoundAndDeleted()
		{
			var api = cloud.Api();
			var (header, id) = api.SetCustomer(new Customer { Company = "Beta Spa", Email = "info@beta.test", Vat = "IT22222222222" });
			Assert.True(header.Successful);
			Assert.Contains(api.Customers.customers, c => c.Id == id && c.Company == "Beta Spa");
			// A second customer with the same VAT number is refused with CUSTOMEREXISTS, even
			// under another company name.
			Assert.Equal(ErrorCode.CUSTOMEREXISTS, api.SetCustomer(new Customer { Company = "Beta again", Vat = "IT22222222222" }).replyHeader.StatusCode);

			Assert.True(api.SetCustomerDevice(102, id).Successful);
			Assert.Equal(id, api.GetDevicesExtended(FireDeviceFilter.INFO_DEVICE, new uint[] { 102 }).result[0].CustomerId);
			// Deleting the customer unbinds system 102, whose CustomerId reads back as null.
			Assert.True(api.DeleteCustomer(id).Successful);
			Assert.Null(api.GetDevicesExtended(FireDeviceFilter.INFO_DEVICE, new uint[] { 102 }).result[0].CustomerId);

			// Listing customers needs the installer role.
			Assert.Equal(ErrorCode.NOINSTALLERROLE, cloud.Api("supervisor", "supervisor123").Customers.replyHeader.StatusCode);
		}

		[Fact]
		public void CalendarEventsAreSavedSearchedAndDeleted()
		{
			var api = cloud.Api();
			var ev = new CalendarEvent { DeviceId = 101, Title = "Sprinkler test", StartDate = new DateTime(2024, 6, 3, 8, 0, 0, DateTimeKind.Utc), EndDate = new DateTime(2024, 6, 3, 10, 0, 0, DateTimeKind.Utc) };
			var (header, id) = api.SetCalendarEvent(ev);
			Assert.True(header.Successful);
			ev.CalendarEventId = id;
			ev.Title = "Sprinkler and pump test";
			// Saving again with CalendarEventId set updates the same event and returns its id.
			Assert.Equal(id, api.SetCalendarEvent(ev).calendarEventId);

			// The search finds the event by a word of its new title within June. Once it is
			// deleted, a second delete of that id gives BADPARAMETER.
			var found = api.GetCalendarEvents(new DateTime(2024, 6, 1), new DateTime(2024, 6, 30), "pump").calendarEvents;
			Assert.Equal(id, Assert.Single(found).CalendarEventId);
			Assert.True(api.DeleteCalendarEvent(id).Successful);
			Assert.Empty(api.GetCalendarEvents(searchKey: "pump").calendarEvents);
			Assert.Equal(ErrorCode.BADPARAMETER, api.DeleteCalendarEvent(id).StatusCode);
		}

		[Fact]
		public void AvatarSnapshotAndMapsAreReadAsBinary()
		{
			var api = cloud.Api();
			// Bytes 1 to 3 of a PNG read as the ASCII text PNG, which is how image replies are
			// checked here.
			byte[] png = Bytes(api.GetAvatar().image);
			Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
			// The returned version is a time within the last minute, and the three bytes set are
			// read back unchanged.
			var (header, version) = api.SetAvatar(new MemoryStream(new byte[] { 1, 2, 3 }));
			Assert.True(header.Successful && version > DateTime.Now.AddMinutes(-1));
			Assert.Equal(new byte[] { 1, 2, 3 }, Bytes(api.GetAvatar().image));

			Assert.Equal("PNG", Encoding.ASCII.GetString(Bytes(api.RequestSnapshot(101, zoneUId: SellaNexHelper.ComposeZoneUId(101, 1, 2)).image), 1, 3));
			// The snapshot of zone 2 is an image, while zone 1 is refused with DEVNOONVIF.
			Assert.Equal(ErrorCode.DEVNOONVIF, api.RequestSnapshot(101, zoneUId: SellaNexHelper.ComposeZoneUId(101, 1, 1)).replyHeader.StatusCode);

			// Maps come back as a zip that holds map.xml. System 102 has none and answers
			// DEVNOMAPS.
			using var zip = new ZipArchive(api.GetDeviceMaps(101).maps);
			Assert.NotNull(zip.GetEntry("map.xml"));
			Assert.Equal(ErrorCode.DEVNOMAPS, api.GetDeviceMaps(102).replyHeader.StatusCode);
		}

		[Fact]
		public void ChecklistUploadIsListedAndReturned()
		{
			var api = cloud.Api();
			// Each file is a stream with a name. The returned zip holds both under those names,
			// and the first reads back as its text.
			var files = new (Stream, string)[] { (new MemoryStream(Encoding.UTF8.GetBytes("ok")), "page1.jpg"), (new MemoryStream(new byte[] { 9 }), "page2.jpg") };
			var (header, id) = api.UploadDeviceCheckList(101, new DateTime(2024, 5, 1), new DateTime(2024, 5, 31), "May checklist", files);
			Assert.True(header.Successful);
			Assert.Contains(api.ListDeviceCheckLists(101).reportQueue, c => c.Id == id && c.Description == "May checklist");
			using var zip = new ZipArchive(api.GetDeviceCheckList(id).checkList);
			Assert.Equal("ok", new StreamReader(zip.GetEntry("page1.jpg").Open()).ReadToEnd());
			Assert.NotNull(zip.GetEntry("page2.jpg"));
		}

		[Fact]
		public void PanelFilesAreListedChangedAndReadThroughTheCloud()
		{
			var api = cloud.Api();
			// The panel's file system is changed through the cloud: a new directory renamed to
			// /spool shows up as a directory in the root listing and is then deleted.
			Assert.Contains(api.FtpListDir(101, "/log").Item2, f => f.Name == "events.log" && f.Type == FTPObjectType.FILE);
			Assert.True(api.FtpMakeDir(101, "/tmp").Item2);
			Assert.True(api.FtpRename(101, "/tmp", "/spool").Item2);
			Assert.Contains(api.FtpListDir(101, "/").Item2, f => f.Name == "spool" && f.Type == FTPObjectType.DIRECTORY);
			var link = new FTPData { Type = FTPObjectType.SYMLINK }; // as the panel writes its entries: a letter
			Assert.Equal(FTPObjectType.SYMLINK, link.Type);
			Assert.Equal("L", (string)Newtonsoft.Json.Linq.JObject.FromObject(link)["Type"]);
			Assert.True(api.FtpDeleteDir(101, "/spool").Item2);
			// A shell command's output comes back as text, and system 102 answers RPCCONNERROR.
			Assert.Contains("model=FX-2", api.FtpShellCmd(101, "cat /cfg/panel.cfg").Item2);
			Assert.Equal(ErrorCode.RPCCONNERROR, api.FtpListDir(102, "/").replyHeader.StatusCode);
		}

		[Fact]
		public void LibraryCallsAnswerFromTheStore()
		{
			var api = cloud.Api();
			// The JWT from AuthenticateUser is read back by AuthenticateToken with the USER role.
			var (_, jwt) = api.AuthenticateUser("supervisor", "supervisor123");
			Assert.Equal(APIRole.USER, api.AuthenticateToken(jwt).jwt.Role);
			Assert.True(api.CreateOTP().Item2.Expire > DateTime.Now);
			Assert.True(api.SetSoundPrefs(new[] { new SoundPref { Sound = "bell", Device = 102 } }).Successful);
			Assert.Equal("bell", Assert.Single(api.SoundPrefs.preferences).Sound);
			Assert.Single(api.ListConfigurations("warehouse").configurations);
			Assert.Equal(2u, api.ConfigurationQuotaUsage.quota.QuotaUsed);
			Assert.Equal(2, api.GetDeviceUsers(101).Users.Length);
			Assert.True(api.CountNewEvents().Item2.AlarmCounter > 0);
			// The badge set through the client is the value held in the store's Badge.
			Assert.True(api.ActivatePush("fcm-token", DeviceType.ANDROID).Successful && api.SetPushBadge(3).Successful);
			Assert.Equal(3, cloud.Server.Store.Badge);
		}

		[Fact]
		public async Task DeviceListsAnswerTheUsersDevices()
		{
#pragma warning disable CS0618 // FireDevice is the older form of FireSystem, still offered to the library's callers
			var (header, fire) = await cloud.Api().GetFireDevicesAsync();
			Assert.True(header.Successful, header.ErrMsg);
			Assert.Equal(new uint[] { 101, 102 }, fire.Select(d => d.Id).OrderBy(i => i));
			Assert.Equal(("Main panel", "4"), (fire.First(d => d.Id == 101).PanelGatewayName, fire.First(d => d.Id == 101).CmdVersion));
			Assert.Equal(101u, Assert.Single(cloud.Api("supervisor", "supervisor123").FireDevices.devices).Id);
#pragma warning restore CS0618
			// Intrusion devices are a separate list: the installer has one compliant device, and
			// the supervisor has none.
			var (intrusionHeader, intrusion) = await cloud.Api().GetDevicesAsync();
			Assert.True(intrusionHeader.Successful, intrusionHeader.ErrMsg);
			Assert.Equal(("Office intrusion", true), (Assert.Single(intrusion).Name, intrusion[0].Compliant));
			Assert.Empty(cloud.Api("supervisor", "supervisor123").Devices.devices);
		}

		/// <summary>
		/// Binary replies are cast to MemoryStream, so a reply of any other stream type throws
		/// InvalidCastException.
		/// </summary>
		static byte[] Bytes(Stream s) => ((MemoryStream)s).ToArray();
	}
}
