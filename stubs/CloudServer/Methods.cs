// Stand-in for the fire cloud (the SellaNex/Talmenex cloud behind SellaNex.TalmenexAPI): the methods, answered from the store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public partial class Store
	{
		static readonly string[] userFields = { "Department", "JobTitle", "Firstname", "Lastname", "Email", "Language", "Timezone", "Address", "City",
			"ZipCode", "Province", "Country", "Phone", "Mobile", "Company", "Vat", "VoiceFlag" };
		static readonly string[] customerFields = { "Firstname", "Lastname", "Email", "Company", "Address", "City", "ZipCode", "Province", "Country",
			"Phone", "Mobile", "Vat", "Info", "Services", "Notes" };
		static readonly string[] calendarFields = { "DeviceId", "AllDay", "StartDate", "EndDate", "RepeatInterval", "Notification", "Title", "Description",
			"TextColor", "BackgroundColor", "BorderColor", "AttachReport", "Timezone" };
		static readonly Dictionary<int, string> customCategories = new Dictionary<int, string> {
			[256] = "CLOUD_CUSTOM", [257] = "CLOUD_FORMAZIONE", [258] = "CLOUD_NONCONFORMITA", [259] = "CLOUD_ESERCITAZ_EVAC", [260] = "CLOUD_MANUTENZIONE" };

		Reply Dispatch(string method, JObject p, Session s, JObject u, List<(string Name, byte[] Data)> files)
		{
			uint uid = (uint)u["Id"];
			bool installer = (int)u["Role_Id"] == INSTALLER;
			void NeedInstaller() { if (!installer) throw new Fail(NOINSTALLERROLE, "Installer role required"); }
			switch (method) {
				// Session and user
				case "Authenticate": return Ok(new JObject { ["Role"] = u["Role_Id"], ["TTL"] = 3600 });
				case "UnregisterClient": sessions.Remove(s.Token); return Ok();
				case "GetUserRegisteredClients":
					return Ok(new JArray(sessions.Values.Where(x => x.UserId == uid).Select(x =>
						new JObject { ["Id"] = x.Id, ["ClientInfo"] = x.ClientInfo, ["ClientName"] = x.ClientName, ["CreatedAt"] = x.Created })));
				case "GetUserInfo": return Ok(Out(u));
				case "SetUserInfo":
					foreach (string f in userFields.Where(f => p[f] != null))
						u[f] = p[f].DeepClone();
					return Ok();
				case "GetAPIVersion":
					return Ok(new JObject { ["date"] = Root["apiVersion"]["date"], ["version"] = Root["apiVersion"]["version"], ["privacy"] = Root["privacyRevision"],
						["privacyUrl"] = BaseUrl + "/privacy", ["termsUrl"] = BaseUrl + "/terms" });
				case "SetUserPrivacy": u["Privacy"] = Req(p, "Privacy"); u["PrivacyDate"] = Now(); return Ok();
				case "CreateOTP": {
					var otp = new JObject { ["OTP"] = new Random().Next(1000000).ToString("D6"), ["ts"] = Now(), ["expire"] = DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ") };
					u["_Otp"] = otp.DeepClone();
					return Ok(otp);
				}
				case "TestPush": {
					int bound = PushTokens.Count(t => t.Value.UserId == uid);
					Pushes.Add($"{u["Username"]}: {S(p, "Title")} - {S(p, "Body")} ({bound} device(s))");
					return Ok();
				}
				case "AuthenticateUser": {
					var who = Users.Cast<JObject>().FirstOrDefault(x => (string)x["Username"] == S(p, "Username") && (string)x["_Password"] == S(p, "Password"))
						?? throw new Fail(AUTHFAILED, "Wrong user name or password");
					string jwt = Convert.ToBase64String(Encoding.ASCII.GetBytes("{\"sub\":" + who["Id"] + "}")) + "." + Guid.NewGuid().ToString("N");
					jwts[jwt] = (uint)who["Id"];
					return Ok(jwt);
				}
				case "AuthenticateToken": {
					if (!jwts.TryGetValue(S(p, "JWT") ?? "", out uint id))
						throw new Fail(INVALIDTOKEN, "Invalid JWT");
					var w = User(id);
					return Ok(new JObject { ["Id"] = id, ["Firstname"] = w["Firstname"], ["Lastname"] = w["Lastname"], ["Company"] = w["Company"], ["Email"] = w["Email"],
						["Language"] = w["Language"], ["Role"] = w["Role_Id"], ["InstallerId"] = uint.TryParse((string)w["InstallerId"], out uint i) ? i : 0,
						["Brand"] = w["Brand"], ["Redirect"] = "" });
				}
				case "GetAvatar": {
					string key = U(p, "CustomerId") is uint c ? "c" + Customer(u, c)["CustomerId"] : "u" + uid;
					if (!avatars.TryGetValue(key, out var img))
						throw new Fail(BADPARAMETER, "No avatar");
					return Bin(img, "image/png");
				}
				case "SetAvatar": case "DeleteAvatar": {
					JObject owner = U(p, "CustomerId") is uint c ? Customer(u, c) : u;
					string key = (owner == u ? "u" : "c") + owner[owner == u ? "Id" : "CustomerId"];
					if (method == "DeleteAvatar") {
						avatars.Remove(key);
						owner["AvatarTimestamp"] = "";
						return Ok();
					}
					avatars[key] = files.FirstOrDefault().Data ?? throw new Fail(MISSINGPARAMETER, "Missing image");
					owner["AvatarTimestamp"] = Now();
					return Ok(owner["AvatarTimestamp"]);
				}
				case "GetSoundPrefs": return Ok(u["_Sounds"]?.DeepClone() ?? new JArray());
				case "SetSoundPrefs": u["_Sounds"] = V(p, "Sounds")?.DeepClone() ?? throw new Fail(MISSINGPARAMETER, "Missing parameter Sounds"); return Ok();
				case "ListConfigurations":
					return Ok(new JArray(((JArray)Root["configurations"]).Cast<JObject>().Where(c => (uint)c["_UserId"] == uid &&
						(S(p, "Search") is not string q || ((string)c["Name"] + " " + c["Info"]).Contains(q, StringComparison.OrdinalIgnoreCase))).Select(c => Out(c))));
				case "GetConfigurationQuotaUsage":
					return Ok(new JObject { ["QuotaAssigned"] = u["BackupQuota"], ["QuotaUsed"] = ((JArray)Root["configurations"]).Count(c => (uint)c["_UserId"] == uid),
						["BackupQuota"] = u["BackupQuota"] });

				// Systems
				case "GetDevicesExtended":
					if (I(p, "Info") == 0x1000) // the client's privacy-revision request: the revision rides in the high half of Status
						return new Reply { Json = Head((int)Root["privacyRevision"] << 16, "") };
					return Ok(Tree(u, p));
				case "GetFireDevices": // the older list of the user's fire systems, as FireDevice reads it
					return Ok(new JArray(Visible(u).Select(x => {
						var d = Out(x, true);
						d["CmdVersion"] = (string)x["CmdVersion"];
						d["PanelGateway"] = x["PanelGwId"];
						d["PanelGatewayName"] = Kids(x, "Panels").FirstOrDefault(g => g["Id"].Equals(x["PanelGwId"]))?["Name"];
						return d;
					})));
				case "GetDevices": return Ok(new JArray(Visible(u, "intrusionDevices").Select(x => Out(x)))); // the user's intrusion panels
				case "GetDeviceUsers": {
					var sys = Sys(u, Req(p, "DeviceId"));
					return Ok(new JArray(Users.Cast<JObject>().Where(x => Visible(x).Contains(sys)).Select(x => new JObject {
						["Id"] = x["Id"], ["Firstname"] = x["Firstname"], ["Lastname"] = x["Lastname"], ["Email"] = x["Email"], ["Language"] = x["Language"],
						["Address"] = x["Address"], ["City"] = x["City"], ["ZipCode"] = x["ZipCode"], ["Province"] = x["Province"], ["Country"] = x["Country"],
						["Phone"] = x["Phone"], ["Mobile"] = x["Mobile"], ["Company"] = x["Company"], ["Role"] = x["Role_Id"], ["BackupQuota"] = x["BackupQuota"],
						["AvatarTimestamp"] = x["AvatarTimestamp"], ["Master"] = (int)sys["ControlledBy"] == (int)x["Id"] ? 1 : 0 })));
				}
				case "UnbindUser": {
					var sys = Sys(u, Req(p, "DeviceId"));
					if (installer)
						throw new Fail(BADPARAMETER, "The installer controls the system");
					((JArray)u["_Devices"]).Where(d => (uint)d == (uint)sys["Id"]).ToList().ForEach(d => d.Remove());
					return Ok();
				}
				case "RequestPoll": return RequestPoll(Online(Sys(u, Req(p, "DeviceId"))), p);
				case "FireReadPointRealTime": case "FireReadPointScale": {
					var sys = Online(Sys(u, Req(p, "DeviceId")));
					var panel = Panel(sys, Req(p, "PanelId"));
					var pt = Item(Points(panel), PointUId(panel, Req(p, "Address")));
					if (method == "FireReadPointScale")
						return Ok(Root["pointScale"][(string)pt["Scale"]]?.DeepClone() ?? throw new Fail(BADPARAMETER, "The point has no scale"));
					var zone = ZoneOf(panel, pt);
					return Ok(new JObject { ["PAV"] = pt["_PAV"] ?? 0, ["Active"] = (int)pt["AlarmStatus"] > 0 || Flag(pt["OutputOn"]), ["On"] = Flag(pt["OutputOn"]),
						["Disabled"] = Flag(pt["Bypassed"]), ["ZoneDisabled"] = Flag(zone?["Bypassed"]), ["LEDOn"] = leds.ContainsKey((ulong)pt["Id"]),
						["Alarm"] = (int)pt["AlarmStatus"] == 3, ["EarlyWarning"] = (int)pt["AlarmStatus"] == 1, ["Fault"] = Flag(pt["FaultStatus"]), ["Dirt"] = pt["_Dirt"] ?? 0 });
				}
				case "CountNewDeviceEvents": {
					var list = U(p, "DeviceId") is uint d ? new[] { Sys(u, d) } : Visible(u);
					return Ok(new JArray(list.Select(x => new JObject { ["DeviceId"] = x["Id"], ["counter_0"] = x["counter_0"], ["counter_1"] = x["counter_1"],
						["counter_2"] = x["counter_2"], ["counter_3"] = x["counter_3"], ["counter_4"] = x["counter_4"] })));
				}
				case "CountNewEvents": {
					var r = new JObject { ["DeviceId"] = null };
					for (int i = 0; i < 5; i++)
						r["counter_" + i] = Visible(u).Sum(x => (uint)x["counter_" + i]);
					return Ok(r);
				}
				case "CountActiveEvents": {
					var evs = FilterEvents(u, p).Where(e => Flag(e["Active"])).ToList();
					return Ok(new JArray(Enumerable.Range(0, 9).Select(g => evs.Count(e => (int)e["Group"] == g))));
				}
				case "ResetCounters": {
					var list = U(p, "DeviceId") is uint d ? new[] { Sys(u, d) } : Visible(u);
					foreach (var x in list)
						for (int i = 0; i < 5; i++)
							if (I(p, "Class") is not int c || c < 0 || c == i)
								x["counter_" + i] = 0;
					foreach (var x in list)
						Push((uint)x["Id"], "ALERT", "UPDATE", "EVSTATUS", false, 0, 0, 0, 0);
					return Ok();
				}
				case "FireSetObjectStatus": {
					var sys = Online(Sys(u, Req(p, "DeviceId")));
					bool done = SetObjectStatus(sys, p);
					if (done)
						TimedBypass(sys, p);
					return Ok(done);
				}
				case "FireSaveEvent": return Ok(SaveEvent(Online(Sys(u, Req(p, "DeviceId"))), (int)Req(p, "EventId")));
				case "FireSetCoil": {
					var sys = Online(Sys(u, Req(p, "DeviceId")));
					int coil = I(p, "Coil") ?? throw new Fail(MISSINGPARAMETER, "Missing parameter Coil");
					if (!Coils.TryGetValue((uint)sys["Id"], out var set))
						Coils[(uint)sys["Id"]] = set = new SortedSet<int>();
					set.Add(coil);
					Alert(sys, (JObject)sys["Panels"][0], "ACTIVE_OUT", false, 240, (uint)coil, 0);
					return Ok();
				}
				case "RequestReport": { // the panel sends its report, which the pages hear of
					var sys = Online(Sys(u, Req(p, "DeviceId")));
					sys["LastReportDate"] = Now();
					Push((uint)sys["Id"], "EVENT", "CLIENT", "NOTIFY", false, 0, 0, 0, 0);
					return Ok();
				}
				case "SetDeviceInfo": {
					var sys = Sys(u, Req(p, "DeviceId"));
					foreach (string f in new[] { "Name", "Language", "Address", "Lat", "Lng" }.Where(f => V(p, f) != null))
						sys[f] = p[f].DeepClone();
					return Ok();
				}
				case "ResolveAddress": {
					string q = S(p, "Address") ?? throw new Fail(MISSINGPARAMETER, "Missing parameter Address");
					var hit = Systems.Cast<JObject>().FirstOrDefault(x => ((string)x["Address"] ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
						?? throw new Fail(BADPARAMETER, "Address not found");
					return Ok(new JObject { ["Address"] = hit["Address"], ["Lat"] = hit["Lat"], ["Lng"] = hit["Lng"] });
				}

				// Events and notes
				case "GetDeviceEvents": {
					var evs = FilterEvents(u, p).Where(e => !Flag(V(p, "Active")) || Flag(e["Active"]))
						.Where(e => I(p, "Signed") is not int sg || sg < 0 || Flag(e["Signed"]) == (sg == 1))
						.Where(e => I(p, "Notes") is not int n || n < 0 || HasNotes(e) == (n == 1))
						.OrderByDescending(e => (ulong)e["Id"]).Take((int)(U(p, "Limit") ?? 100));
					return Ok(new JArray(evs.Select(EventOut)));
				}
				case "CreateCustomDeviceEvent": {
					var sys = Sys(u, Req(p, "DeviceId"));
					if (!customCategories.TryGetValue((int)Req(p, "EventType"), out string cat))
						throw new Fail(BADPARAMETER, "Unknown event type");
					var e = AddEvent(sys, "USER", cat, S(p, "Text"), 4, 8, false);
					e["Signed"] = Flag(V(p, "Signed"));
					if (S(p, "Note") is string note)
						AddNote(e, u, note, Flag(V(p, "Signed")));
					Push((uint)sys["Id"], "ALERT", "USER", cat, false, 0, 0, 0, 0, "", (ulong)e["Id"]);
					return Ok();
				}
				case "GetDeviceEventNotes": {
					var e = Events.Cast<JObject>().FirstOrDefault(x => (ulong)x["Id"] == (ulong)Req(p, "EventId") && Visible(u).Any(v => (uint)v["Id"] == (uint)x["DeviceId"]))
						?? throw new Fail(BADPARAMETER, "Unknown event");
					return Ok(new JArray(Notes.Cast<JObject>().Where(n => (ulong)n["EventId"] == (ulong)e["Id"]).OrderBy(n => Date(n["NoteDate"])).Select(n => Out(n))));
				}
				case "AddDeviceEventNote": {
					var sys = Sys(u, Req(p, "DeviceId"));
					var ofSys = Events.Cast<JObject>().Where(e => (uint)e["DeviceId"] == (uint)sys["Id"]);
					var targets = Ids(p, "EventIds") is ulong[] ids ? ofSys.Where(e => ids.Contains((ulong)e["Id"])).ToList()
						: ofSys.Where(e => Flag(V(p, "IncludeSigned")) || !Flag(e["Signed"]))
							.Where(e => V(p, "FromDate") == null || Date(e["EventDate"]) >= Date(p["FromDate"]))
							.Where(e => V(p, "ToDate") == null || Date(e["EventDate"]) <= Date(p["ToDate"])).ToList();
					foreach (var e in targets)
						AddNote(e, u, S(p, "Text"), Flag(V(p, "Sign")));
					return Ok(targets.Count);
				}

				// Customers and calendar
				case "GetCustomers": {
					NeedInstaller();
					var list = Customers.Cast<JObject>().Where(c => (uint)c["_Owner"] == uid && (U(p, "CustomerId") is not uint id || (uint)c["CustomerId"] == id));
					return Ok(new JArray(list.Select(c => Out(c))));
				}
				case "SetCustomer": {
					NeedInstaller();
					uint id = U(p, "CustomerId") ?? U(p, "Id") ?? 0;
					JObject c;
					if (id == 0) {
						if (Customers.Any(x => (uint)x["_Owner"] == uid && ((S(p, "Vat") != null && (string)x["Vat"] == S(p, "Vat")) || (S(p, "Email") != null && (string)x["Email"] == S(p, "Email")))))
							throw new Fail(CUSTOMEREXISTS, "A customer with this VAT number or e-mail exists");
						c = new JObject { ["_Owner"] = uid, ["CustomerId"] = Customers.Select(x => (uint)x["CustomerId"]).DefaultIfEmpty(30u).Max() + 1, ["AvatarTimestamp"] = "" };
						Customers.Add(c);
					}
					else
						c = Customer(u, id);
					foreach (string f in customerFields)
						c[f] = V(p, f)?.DeepClone() ?? JValue.CreateNull();
					return Ok(c["CustomerId"]);
				}
				case "DeleteCustomer": {
					NeedInstaller();
					var c = Customer(u, Req(p, "CustomerId"));
					foreach (var x in Systems.Where(x => (uint?)x["CustomerId"] == (uint)c["CustomerId"]))
						x["CustomerId"] = null;
					c.Remove();
					avatars.Remove("c" + c["CustomerId"]);
					return Ok();
				}
				case "SetCustomerDevice": {
					NeedInstaller();
					var sys = Sys(u, Req(p, "DeviceId"));
					uint c = Req(p, "CustomerId");
					sys["CustomerId"] = c == 0 ? null : Customer(u, c)["CustomerId"];
					Push((uint)sys["Id"], "EVENT", "CLIENT", "BINDINSTALLER", c == 0, 0, 0, 0, 0);
					return Ok();
				}
				case "GetCalendarEvents": {
					var list = Calendar.Cast<JObject>().Where(c => Visible(u).Any(x => (uint)x["Id"] == (uint)c["DeviceId"]))
						.Where(c => V(p, "EndDate") == null || Date(c["StartDate"]) <= Date(p["EndDate"]))
						.Where(c => V(p, "StartDate") == null || (int)c["RepeatInterval"] != 0 || Date(c["EndDate"]) >= Date(p["StartDate"]))
						.Where(c => S(p, "Search") is not string q || ((string)c["Title"] + " " + c["Description"]).Contains(q, StringComparison.OrdinalIgnoreCase));
					return Ok(new JArray(list.Select(c => Out(c))));
				}
				case "SetCalendarEvent": {
					Sys(u, Req(p, "DeviceId"));
					if (!HasDate(V(p, "StartDate")) || !HasDate(V(p, "EndDate")))
						throw new Fail(MISSINGPARAMETER, "Missing start or end date");
					uint id = U(p, "CalendarEventId") is uint ce && ce != 0 ? ce : U(p, "Id") ?? 0;
					JObject c;
					if (id == 0) {
						c = new JObject { ["Id"] = Calendar.Select(x => (uint)x["Id"]).DefaultIfEmpty(70u).Max() + 1, ["CreatedAt"] = Now() };
						Calendar.Add(c);
					}
					else
						c = CalendarEvent(u, id);
					foreach (string f in calendarFields)
						c[f] = V(p, f)?.DeepClone() ?? JValue.CreateNull();
					c["ModifiedAt"] = Now();
					return Ok(c["Id"]);
				}
				case "DeleteCalendarEvent": CalendarEvent(u, Req(p, "CalendarEventId")).Remove(); return Ok();

				// Documents, maps, snapshots
				case "RequestSnapshot": {
					var sys = Online(Sys(u, Req(p, "DeviceId")));
					var all = sys["Panels"].Cast<JObject>();
					ulong target = (ulong?)V(p, "ZoneId") ?? (ulong?)V(p, "PointId") ?? throw new Fail(MISSINGPARAMETER, "Missing zone or point");
					var o = Item(V(p, "ZoneId") != null ? all.SelectMany(x => Kids(x, "Zones")) : all.SelectMany(Points), target);
					if (!Flag(o["HasCamera"]))
						throw new Fail(DEVNOONVIF, "No camera for " + o["Name"]);
					int t = DateTime.UtcNow.Second * 4;
					return Bin(Files.Png(64, 48, (x, y) => Math.Abs(x - (t % 64)) < 2 ? 0xFF2020 : ((x / 8 + y / 8) % 2 == 0 ? 0x606060 : 0x909090) + (Flag(o["FaultStatus"]) ? 0x400000 : 0)), "image/png");
				}
				case "GetDeviceMaps": return Bin(Maps(Sys(u, Req(p, "DeviceId"))), "application/zip");
				case "ListFireDocTemplates": return Ok(Root["templates"].DeepClone());
				case "GetFireDocTemplate": {
					string name = S(p, "Template");
					if (!Root["templates"].Any(t => (string)t == name))
						throw new Fail(BADPARAMETER, "Unknown template");
					return Bin(Files.Zip(new[] { ("template.txt", Encoding.UTF8.GetBytes(name + "\nSystem:\nDate:\nTechnician:\n")) }), "application/octet-stream");
				}
				case "ListDeviceCheckLists": {
					var sys = Sys(u, Req(p, "DeviceId"));
					return Ok(new JArray(Checklists.Cast<JObject>().Where(c => (uint)c["DeviceId"] == (uint)sys["Id"]).Select(c => Out(c))));
				}
				case "GetDeviceCheckList": {
					var c = Checklists.Cast<JObject>().FirstOrDefault(x => (uint)x["Id"] == Req(p, "CheckListId") && Visible(u).Any(v => (uint)v["Id"] == (uint)x["DeviceId"]))
						?? throw new Fail(BADPARAMETER, "Unknown checklist");
					var parts = checklistFiles.TryGetValue((uint)c["Id"], out var fl) ? fl : new List<(string, byte[])>();
					return Bin(Files.Zip(parts.Append(("checklist.txt", Encoding.UTF8.GetBytes($"{c["Description"]}\n{c["StartDate"]} - {c["EndDate"]}\n")))), "application/zip");
				}
				case "UploadDeviceCheckList": {
					var sys = Sys(u, Req(p, "DeviceId"));
					if (!HasDate(V(p, "FromDate")) || !HasDate(V(p, "ToDate")))
						throw new Fail(MISSINGPARAMETER, "Missing dates");
					uint id = Checklists.Select(x => (uint)x["Id"]).DefaultIfEmpty(80u).Max() + 1;
					Checklists.Add(new JObject { ["Id"] = id, ["DeviceId"] = sys["Id"], ["CreatedAt"] = Now(), ["StartDate"] = p["FromDate"], ["EndDate"] = p["ToDate"], ["Description"] = S(p, "Description") });
					checklistFiles[id] = files.Select((f, i) => (string.IsNullOrEmpty(f.Name) ? "file" + i : f.Name, f.Data)).ToList();
					Push((uint)sys["Id"], "EVENT", "CLIENT", "NOTIFY", false, 0, 0, 0, 0);
					return Ok(id);
				}
				case "GetMaintenanceReport": {
					var sys = Sys(u, Req(p, "DeviceId"));
					var lines = Events.Cast<JObject>().Where(e => (uint)e["DeviceId"] == (uint)sys["Id"]).OrderByDescending(e => (ulong)e["Id"])
						.Select(e => $"{e["EventDate"]}\t{e["Category"]}\t{e["Description"]}\t{(Flag(e["Signed"]) ? "signed" : "")}").ToList();
					lines.Insert(0, $"Maintenance report\t{sys["Name"]}\t{sys["SerialNumber"]}\t{Now()}");
					return S(p, "Type") == "xls" ? Bin(Encoding.UTF8.GetBytes(string.Join("\r\n", lines)), "application/vnd.ms-excel")
						: Bin(Files.Pdf(lines.Select(l => l.Replace('\t', ' '))), "application/pdf");
				}

				// FTP on the panel
				case "FtpListDir": case "FtpMakeDir": case "FtpDeleteDir": case "FtpRename": case "FtpShellCmd":
					return Ftp(method, Online(Sys(u, Req(p, "DeviceId"))), p);
			}
			if (Agenda(method, p, uid) is Reply agenda) return agenda;
			throw new Fail(BADMETHOD, "Unknown method " + method);
		}

		JObject Customer(JObject u, uint id)
		{
			if ((int)u["Role_Id"] != INSTALLER)
				throw new Fail(NOINSTALLERROLE, "Installer role required");
			return Customers.Cast<JObject>().FirstOrDefault(c => (uint)c["CustomerId"] == id && (uint)c["_Owner"] == (uint)u["Id"]) ?? throw new Fail(BADPARAMETER, "Unknown customer " + id);
		}

		JObject CalendarEvent(JObject u, uint id) => Calendar.Cast<JObject>().FirstOrDefault(c => (uint)c["Id"] == id && Visible(u).Any(x => (uint)x["Id"] == (uint)c["DeviceId"]))
			?? throw new Fail(BADPARAMETER, "Unknown calendar event " + id);

		bool HasNotes(JObject e) => Notes.Any(n => (ulong)n["EventId"] == (ulong)e["Id"]);

		void AddNote(JObject e, JObject u, string text, bool sign)
		{
			Notes.Add(new JObject { ["EventId"] = e["Id"], ["NoteDate"] = Now(), ["Note"] = text, ["Signed"] = sign ? 1 : 0, ["UserId"] = u["Id"],
				["Firstname"] = u["Firstname"], ["Lastname"] = u["Lastname"] });
			if (sign)
				e["Signed"] = true;
		}

		// A new event in the system's register (of a point, when given); its class counts as new
		JObject AddEvent(JObject sys, string type, string category, string text, int cls, int group, bool active, JObject panel = null, JObject pt = null)
		{
			var (item, block) = pt == null ? (0u, 0u) : Where((ulong)pt["Id"]);
			var e = new JObject { ["Id"] = Events.Max(x => (ulong)x["Id"]) + 1, ["DeviceId"] = sys["Id"], ["EventDate"] = Now(), ["Type"] = type, ["Category"] = category,
				["Description"] = text, ["Class"] = cls, ["Register"] = 1, ["Group"] = group, ["Data"] = "", ["External"] = 0, ["Cluster"] = sys["ClusterId"],
				["Panel"] = panel == null ? null : Local(panel), ["Block"] = pt == null ? null : block, ["Point"] = pt == null ? null : (ulong)pt["Id"] % 1000,
				["Zone"] = pt == null || (int)pt["ZoneId"] < 0 ? null : (int)pt["ZoneId"], ["ObjectType"] = pt == null ? null : item, ["ObjectId"] = pt?["Id"],
				["Signed"] = false, ["Active"] = active ? 1 : 0 };
			Events.Add(e);
			sys["counter_" + cls] = (uint)sys["counter_" + cls] + 1;
			return e;
		}

		// Events of the systems asked for (DeviceId, DeviceIds or all visible), by date, start id, class and group
		IEnumerable<JObject> FilterEvents(JObject u, JObject p)
		{
			var ids = U(p, "DeviceId") is uint d ? new ulong[] { d } : Ids(p, "DeviceIds");
			var seen = Visible(u).Select(s => (uint)s["Id"]).Where(s => ids == null || ids.Contains(s)).ToHashSet();
			return Events.Cast<JObject>().Where(e => seen.Contains((uint)e["DeviceId"]))
				.Where(e => V(p, "StartDate") == null || Date(e["EventDate"]) >= Date(p["StartDate"]))
				.Where(e => V(p, "EndDate") == null || Date(e["EventDate"]) <= Date(p["EndDate"]))
				.Where(e => V(p, "StartId") == null || (ulong)e["Id"] <= (ulong)p["StartId"])
				.Where(e => (I(p, "Class") ?? -1) < 0 || (int)e["Class"] == I(p, "Class"))
				.Where(e => (I(p, "Group") ?? -1) < 0 || (int)e["Group"] == I(p, "Group"))
				.Where(e => I(p, "Signable") != 0); // every event can be signed
		}

		// An event with the names of its system, customer and objects as they are now
		JObject EventOut(JObject e)
		{
			var r = Out(e);
			var sys = Systems.Cast<JObject>().First(s => (uint)s["Id"] == (uint)e["DeviceId"]);
			var cust = Customers.Cast<JObject>().FirstOrDefault(c => (uint)c["CustomerId"] == ((uint?)sys["CustomerId"] ?? 0));
			r["EventLocalDate"] = r["EventLocalDate"] ?? e["EventDate"];
			r["AlertCategory"] = e["Category"];
			r["HasNotes"] = HasNotes(e);
			r["DeviceName"] = sys["Name"];
			foreach (string f in new[] { "Company", "Firstname", "Lastname", "Phone", "Mobile" })
				r["Customer" + f] = cust?[f];
			var panel = e["Panel"]?.Type == JTokenType.Integer ? sys["Panels"].Cast<JObject>().FirstOrDefault(x => Local(x) == (uint)e["Panel"]) : null;
			if (panel != null) {
				r["PanelName"] = panel["Name"];
				var pt = Points(panel).FirstOrDefault(x => x["Id"].Equals(e["ObjectId"]));
				var loop = Kids(panel, "Loops").FirstOrDefault(l => pt != null ? Kids(l, "Points").Contains(pt) : (ulong)l["Id"] % 100000 == (uint)e["Block"]);
				r["BlockName"] = loop?["Name"] ?? ((uint)e["Block"] == 244 ? "Zones" : null);
				r["PointName"] = pt?["Name"];
				r["ZoneName"] = Kids(panel, "Zones").FirstOrDefault(z => (ulong)z["Id"] % 10000 == (uint)e["Zone"])?["Name"];
			}
			return r;
		}

		// GetDevicesExtended: systems keyed by id, their panels and objects keyed by UId, as the Info bits ask, narrowed by the id filters;
		// a kind that a panel (or loop) has none of is left out
		JObject Tree(JObject u, JObject p)
		{
			int info = I(p, "Info") ?? 0x803;
			bool Has(int bit) => (info & bit) != 0;
			var f = new Dictionary<string, ulong[]> { ["Zones"] = Ids(p, "ZoneIds"), ["Loops"] = Ids(p, "LoopIds"), ["Points"] = Ids(p, "PointIds"),
				["Groups"] = Ids(p, "GroupIds"), ["Timers"] = Ids(p, "TimerIds"), ["Extinguishers"] = Ids(p, "ExtinguisherIds") };
			ulong[] sysIds = Ids(p, "DeviceIds"), panelIds = Ids(p, "PanelIds");
			bool narrowed = f.Values.Any(v => v != null);
			bool Pass(string kind, JObject o) => f[kind] == null ? !narrowed : f[kind].Contains((ulong)o["Id"]);
			bool PointPass(JObject o) => f["Points"] == null || f["Points"].Contains((ulong)o["Id"]);
			JObject Keyed(IEnumerable<JObject> items, Func<JObject, JObject> map) => new JObject(items.Select(i => new JProperty((string)i["Id"], map(i))));
			var res = new JObject();
			foreach (var sys in Visible(u).Where(s => sysIds == null || sysIds.Contains((uint)s["Id"]))) {
				var so = Out(sys, true);
				if (!Has(0x800))
					for (int i = 0; i < 5; i++)
						so.Remove("counter_" + i);
				if ((info & 0xFE) != 0) {
					var panels = new JObject();
					foreach (var panel in Kids(sys, "Panels").Where(x => panelIds == null || panelIds.Contains((ulong)x["Id"]))) {
						var po = Out(panel, true);
						bool hit = false;
						foreach (var (kind, bit) in new[] { ("Zones", 0x4), ("Groups", 0x20), ("Timers", 0x40), ("Extinguishers", 0x80) })
							if (Has(bit) && Kids(panel, kind).Any()) {
								var items = Kids(panel, kind).Where(i => Pass(kind, i)).ToList();
								hit |= f[kind] != null && items.Count > 0;
								po[kind] = Keyed(items, i => Out(i, true));
							}
						if (Has(0x8 | 0x10) && Kids(panel, "Loops").Any()) {
							var loops = Kids(panel, "Loops").Where(l => f["Loops"] != null ? Pass("Loops", l) : f["Points"] != null ? Has(0x10) && Kids(l, "Points").Any(PointPass) : !narrowed).ToList();
							hit |= (f["Loops"] != null || f["Points"] != null) && loops.Count > 0;
							po["Loops"] = Keyed(loops, l => {
								var lo = Out(l, true);
								if (Has(0x10) && Kids(l, "Points").Any())
									lo["Points"] = Keyed(Kids(l, "Points").Where(PointPass), x => Out(x, true));
								return lo;
							});
						}
						if (!narrowed || hit)
							panels[(string)panel["Id"]] = po;
					}
					if (narrowed && !panels.HasValues)
						continue;
					so["Panels"] = panels;
				}
				res[(string)sys["Id"]] = so;
			}
			return res;
		}

		// A poll asks the panel for its state: the answer is a poll-completed message per panel on the WebSocket
		Reply RequestPoll(JObject sys, JObject p)
		{
			sys["LastCommunicationDate"] = Now();
			int? item = I(p, "Item");
			var kinds = new Dictionary<string, int> { ["Zones"] = 129, ["Loops"] = 131, ["Points"] = 132, ["Groups"] = 130, ["Timers"] = 128, ["Extinguishers"] = 139 };
			foreach (var panel in Kids(sys, "Panels").Where(x => U(p, "PanelId") is not uint pid || Local(x) == pid)) {
				var inner = new JObject { ["Panel"] = new JObject { ["Id"] = panel["Id"], ["DiallerCallDisabled"] = panel["DiallerCallDisabled"], ["DiallerFaults"] = panel["DiallerFaults"] } };
				foreach (var k in kinds) {
					bool all = item == null || item == 137 || item < 128 || item > 139;
					var items = k.Key == "Points" ? Points(panel) : Kids(panel, k.Key);
					inner[k.Key] = new JArray(all || item == k.Value || (k.Value == 132 && item == 131) ? items.Select(i => i["Id"]) : Enumerable.Empty<JToken>());
				}
				bool reload = U(p, "Type") == 1;
				Push((uint)sys["Id"], "EVENT", "UPDATE", reload ? "RELOAD" : "STATUS", reload, Local(panel), 0, 0, 0, inner.ToString(Newtonsoft.Json.Formatting.None));
			}
			return Ok();
		}

		// FireSetObjectStatus: the change lands in the store, then an alert for the object goes out on the WebSocket
		bool SetObjectStatus(JObject sys, JObject p)
		{
			var panel = Panel(sys, Req(p, "PanelId"));
			ulong pu = (ulong)panel["Id"];
			uint addr = Req(p, "Address"), op = Req(p, "Operation");
			int value = I(p, "Value") ?? throw new Fail(MISSINGPARAMETER, "Missing parameter Value");
			bool on = value == 1;
			uint item = Req(p, "Item");
			switch (item) {
				case 129: { // zone: 0 exclusion, 1 test
					var z = Item(Kids(panel, "Zones"), pu * 10000 + addr);
					if (op > 1) return false;
					z[op == 0 ? "Bypassed" : "Test"] = on ? 1 : 0;
					Alert(sys, panel, op == 0 ? "DISABLE" : "TEST", !on, 244, 0, addr);
					return true;
				}
				case 132: case 133: case 134: case 135: case 136: { // point of a loop or an IFM module: 0 exclusion, 1 output, 2 LED, 3 parent zone exclusion
					var pt = Item(Points(panel), PointUId(panel, addr, item));
					uint block = Where((ulong)pt["Id"]).Block, zone = (uint)Math.Max(0, (int)pt["ZoneId"]);
					switch (op) {
						case 0: pt["Bypassed"] = on ? 1 : 0; Alert(sys, panel, "DISABLE", !on, block, addr & 0xFF, zone); return true;
						case 1:
							pt["OutputOn"] = on ? 1 : 0;
							Alert(sys, panel, "ACTIVE_OUT", !on, block, addr & 0xFF, zone);
							if (on && Flag(ZoneOf(panel, pt)?["Test"]))
								Walked(sys, panel, pt, "OUTPUT_ACT_TEST");
							return true;
						case 2: if (value >= 1 && value <= 3) leds[(ulong)pt["Id"]] = value; else leds.Remove((ulong)pt["Id"]); return true;
						case 3:
							Item(Kids(panel, "Zones"), pu * 10000 + zone)["Bypassed"] = on ? 1 : 0;
							Alert(sys, panel, "DISABLE", !on, 244, 0, zone);
							return true;
					}
					return false;
				}
				case 131: { // loop: exclusion
					if (op != 0) return false;
					Item(Kids(panel, "Loops"), pu * 100000 + (addr >> 8))["Bypassed"] = on ? 1 : 0;
					Alert(sys, panel, "DISABLE", !on, addr >> 8, 65535, 65535);
					return true;
				}
				case 130: { // group: 0 exclusion, 1 activation
					var g = Item(Kids(panel, "Groups"), pu * 1000 + addr);
					if (op > 1) return false;
					if (op == 0) g["Bypassed"] = on ? 1 : 0; else g["AlarmStatus"] = on ? 3 : 0;
					Alert(sys, panel, op == 0 ? "DISABLE" : "ALARM", !on, 242, addr, 0);
					return true;
				}
				case 128: { // timer: 0 exclusion, 1 activation (1 and 3 switch it on)
					var t = Item(Kids(panel, "Timers"), (uint)sys["Id"] * 100000ul + Local(panel) * 100 + addr);
					if (op > 1) return false;
					bool active = op == 0 ? on : value == 1 || value == 3;
					t[op == 0 ? "Bypassed" : "OutputOn"] = active ? 1 : 0;
					Alert(sys, panel, op == 0 ? "DISABLE" : "ACTIVE_OUT", !active, 241, addr, 0);
					return true;
				}
				case 138: { // dialer: 0 stop calls in progress, 1 exclusion of the alarm/fault/other calls (Address 0/1/2)
					if (op == 0) {
						panel["DiallerFaults"] = (int)panel["DiallerFaults"] & ~0xC0;
						return true;
					}
					if (op != 1 || addr > 2) return false;
					int bit = 1 << (int)addr;
					panel["DiallerCallDisabled"] = on ? (int)panel["DiallerCallDisabled"] | bit : (int)panel["DiallerCallDisabled"] & ~bit;
					Alert(sys, panel, "DISABLE", !on, 200, 35 + addr, 0);
					return true;
				}
				case 139: { // extinguisher (Address = index): 0 all, 1 automatic, 2 manual, 3 stop valve
					var x = Item(Kids(panel, "Extinguishers"), (uint)sys["Id"] * 100000ul + Local(panel) * 100 + addr);
					if (op > 3) return false;
					int bit = new[] { 0x01, 0x02, 0x04, 0x20 }[op];
					x["Status"] = on ? (int)x["Status"] | bit : (int)x["Status"] & ~bit;
					Alert(sys, panel, op == 3 ? "ACTIVE_OUT" : "DISABLE", !on, 96 + addr, new uint[] { 0, 3, 2, 1 }[op], 0);
					return true;
				}
			}
			throw new Fail(BADPARAMETER, "Unknown item");
		}

		// A timed bypass (Option, in minutes) is lifted when it runs out, unless the object's bypass was changed in the meantime
		void TimedBypass(JObject sys, JObject p)
		{
			if (Req(p, "Operation") != 0 || Req(p, "Item") == 138) // the dialer's operation 0 stops calls
				return;
			string key = $"{sys["Id"]}/{p["PanelId"]}/{p["Item"]}/{p["Address"]}";
			var stamp = new object();
			timedBypasses.Remove(key);
			if (I(p, "Value") != 1 || !(I(p, "Option") is int minutes && minutes > 0))
				return;
			timedBypasses[key] = stamp;
			var include = (JObject)p.DeepClone();
			include["Value"] = 0;
			Task.Delay(TimeSpan.FromMinutes(minutes)).ContinueWith(_ => {
				lock (this)
					if (timedBypasses.TryGetValue(key, out var s) && s == stamp) {
						timedBypasses.Remove(key);
						SetObjectStatus(sys, include);
					}
			});
		}

		// FireSaveEvent: reset, silence or release of the whole system
		bool SaveEvent(JObject sys, int eventId)
		{
			var panels = Kids(sys, "Panels").ToList();
			switch (eventId) {
				case 231: // reset: alarms and outputs go back to rest, the alarm events end
					foreach (var o in panels.SelectMany(x => Kids(x, "Zones").Concat(Kids(x, "Groups")).Concat(Points(x))))
						o["AlarmStatus"] = 0;
					foreach (var o in panels.SelectMany(x => Points(x).Concat(Kids(x, "Timers"))))
						o["OutputOn"] = 0;
					foreach (var e in Events.Where(e => (uint)e["DeviceId"] == (uint)sys["Id"] && (int)e["Group"] == 0))
						e["Active"] = 0;
					panels.ForEach(x => Alert(sys, x, "REARM", false, 200, 0, 0));
					return true;
				case 214: case 215: case 234:
					panels.ForEach(x => Alert(sys, x, eventId == 234 ? "SILENCE_BUZZER" : "SILENCE", eventId == 215, 200, 0, 0));
					return true;
			}
			throw new Fail(BADPARAMETER, "Unknown event " + eventId);
		}

		// The image of each state of an object on a plant map, in the order of SystemMapPage.GetIconIndex, by FireItem, and their colours
		static readonly Dictionary<uint, string> mapStates = new Dictionary<uint, string> {
			[128] = "supervised on standby", [129] = "alarm fault test prealarm supervised bypassed standby", [130] = "alarm fault test supervised standby",
			[131] = "prealarm supervised standby", [132] = "alarm fault test prealarm supervised on standby", [133] = "alarm fault test prealarm supervised on standby",
			[134] = "supervised on standby", [135] = "alarm fault test prealarm supervised on standby", [136] = "alarm fault supervised on standby",
			[139] = "ready on prealarm fault expired supervised preextinguish extinguish standby" };
		static readonly Dictionary<string, int> stateColors = new Dictionary<string, int> {
			["alarm"] = 0xE02020, ["fault"] = 0xF0C000, ["test"] = 0x2060E0, ["prealarm"] = 0xF08000, ["supervised"] = 0x9040C0, ["bypassed"] = 0x808080,
			["standby"] = 0x30A030, ["on"] = 0x20C0C0, ["ready"] = 0x80D080, ["expired"] = 0x805020, ["preextinguish"] = 0xF06060, ["extinguish"] = 0xA00000 };

		// The plant maps of a system, built from the store: map.xml and its images. Layer 0 holds the zones, groups, timers and extinguishers
		// of every panel, layer 1 the loops and every point; a link on each leads to the other, and two buttons on layer 1 switch its first output.
		byte[] Maps(JObject sys)
		{
			if ((ulong)sys["MapChecksum"] == 0)
				throw new Fail(DEVNOMAPS, "The system has no maps");
			string Esc(JToken t) => System.Security.SecurityElement.Escape((string)t);
			var layers = new[] { new StringBuilder(), new StringBuilder() };
			int[] count = { 0, 0 };
			string Place(int layer) => $"<pos>{20 + count[layer] % 8 * 40},{20 + count[layer]++ / 8 * 40}</pos><size>24,24</size>";
			void Obj(int layer, uint type, JObject o, ulong counter, ulong loop, JObject panel) =>
				layers[layer].Append($"<mapobject><id>{count[layer]}</id><type>{type}</type><label>{Esc(o["Name"])}</label><counter>{counter}</counter><camera></camera><preset></preset>" +
					$"<classe>0</classe><img>{string.Join("|#|", mapStates[type].Split(' ').Select(st => "/img/maps/" + st + ".png"))}</img>{Place(layer)}<loop>{loop}</loop><panel>{Local(panel)}</panel></mapobject>");
			string buttons = "";
			foreach (var panel in Kids(sys, "Panels")) {
				foreach (var (kind, type, modulo) in new[] { ("Zones", 129u, 10000ul), ("Groups", 130u, 1000ul), ("Timers", 128u, 100ul), ("Extinguishers", 139u, 100ul) })
					foreach (var o in Kids(panel, kind))
						Obj(0, type, o, (ulong)o["Id"] % modulo, 0, panel);
				foreach (var l in Kids(panel, "Loops")) {
					ulong loopTypeIdx = (ulong)l["Id"] % 100000, idx = loopTypeIdx % 100;
					if (loopTypeIdx < 100)
						Obj(1, 131, l, 0, idx, panel);
					foreach (var pt in Kids(l, "Points")) {
						uint item = Where((ulong)pt["Id"]).Item;
						ulong id = (ulong)pt["Id"] % 1000, counter = item == 132 ? id - 1 : idx * (item == 136 ? 16u : item == 135 ? 3u : 4u) + id; // as SellaNexHelper.ComposePointUIdByFireItem reads them
						Obj(1, item, pt, counter, idx, panel);
						if (buttons == "" && IO(pt).Out)
							foreach (var (action, y) in new[] { (3, 180), (4, 210) })
								buttons += $"<button><action>{action}</action><type>{item}</type><label>{Esc(pt["Name"])} {(action == 3 ? "on" : "off")}</label><counter>{counter}</counter>" +
									$"<img></img><pos>20,{y}</pos><size>60,24</size><loop>{idx}</loop><panel>{Local(panel)}</panel></button>";
					}
				}
			}
			string Layer(int id, string label, string img, string body) => $"<map><id>{id}</id><label>{Esc(label)}</label><img>/img/maps/{img}</img>{layers[id]}{body}" +
				$"<maplink><counter>{1 - id}</counter><img></img><pos>320,200</pos><size>32,32</size></maplink></map>";
			string xml = $"<?xml version=\"1.0\" encoding=\"utf-8\"?><maps swversion=\"1\">{Layer(0, (string)sys["Name"], "plant.png", "")}{Layer(1, sys["Name"] + " - loops", "loops.png", buttons)}</maps>";
			return Files.Zip(new[] {
				("map.xml", Encoding.UTF8.GetBytes(xml)),
				("plant.png", Files.Png(360, 240, (x, y) => x % 40 == 0 || y % 40 == 0 ? 0xB0B0B0 : 0xF4F4F4)),
				("loops.png", Files.Png(360, 240, (x, y) => x % 40 == 0 || y % 40 == 0 ? 0x90A0C0 : 0xF0F4FA)) }
				.Concat(stateColors.Select(c => (c.Key + ".png", Files.Png(24, 24, (x, y) => (x - 12) * (x - 12) + (y - 12) * (y - 12) < 100 ? c.Value : 0xFFFFFF)))));
		}

		// The panel's files, reached through the cloud
		Reply Ftp(string method, JObject sys, JObject p)
		{
			uint id = (uint)sys["Id"];
			if (!ftp.TryGetValue(id, out var fs))
				ftp[id] = fs = new SortedDictionary<string, (byte[], string)>();
			string Norm(string path, bool dir) { path = "/" + (path ?? "").Trim('/'); return path == "/" ? "/" : dir ? path + "/" : path; }
			bool Exists(string path) => path == "/" || fs.ContainsKey(path) || fs.ContainsKey(path + "/");
			IEnumerable<string> Children(string dir) => fs.Keys.Where(k => k != dir && k.StartsWith(dir) && !k[dir.Length..].TrimEnd('/').Contains('/'));
			string path = S(p, "Path"), d = Norm(path, true);
			switch (method) {
				case "FtpListDir":
					if (!Exists(d)) throw new Fail(BADPARAMETER, "No such directory");
					return Ok(new JArray(Children(d).Select(k => new JObject { ["User"] = "root", ["Group"] = "root", ["Size"] = fs[k].Data?.Length ?? 0,
						["Name"] = k.TrimEnd('/').Split('/').Last(), ["Date"] = fs[k].Date, ["Permissions"] = fs[k].Data == null ? "drwxr-xr-x" : "-rw-r--r--",
						["Type"] = fs[k].Data == null ? "D" : "F" })));
				case "FtpMakeDir":
					if (d == "/" || Exists(d.TrimEnd('/')) || !Exists(Norm(d.TrimEnd('/')[..d.TrimEnd('/').LastIndexOf('/')], true))) return Ok(false);
					fs[d] = (null, Now());
					return Ok(true);
				case "FtpDeleteDir":
					if (!fs.ContainsKey(d)) return Ok(false);
					fs.Keys.Where(k => k.StartsWith(d)).ToList().ForEach(k => fs.Remove(k));
					return Ok(true);
				case "FtpRename": {
					string from = fs.ContainsKey(d) ? d : Norm(path, false), to = Norm(S(p, "NewPath"), from.EndsWith("/"));
					if (!fs.ContainsKey(from) || Exists(to.TrimEnd('/'))) return Ok(false);
					foreach (var k in fs.Keys.Where(k => k.StartsWith(from)).ToList()) {
						fs[to + k[from.Length..]] = fs[k];
						fs.Remove(k);
					}
					return Ok(true);
				}
				default: { // a small shell: ls, cat, pwd, echo
					string[] cmd = (S(p, "Cmd") ?? "").Trim().Split(' ', 2);
					string arg = cmd.Length > 1 ? cmd[1].Trim() : "/";
					switch (cmd[0]) {
						case "ls": return Ok(Exists(Norm(arg, true)) ? string.Join("\n", Children(Norm(arg, true)).Select(k => k.TrimEnd('/').Split('/').Last())) : $"ls: {arg}: No such file or directory");
						case "cat": return Ok(fs.TryGetValue(Norm(arg, false), out var f) && f.Data != null ? Encoding.UTF8.GetString(f.Data) : $"cat: {arg}: No such file");
						case "pwd": return Ok("/");
						case "echo": return Ok(cmd.Length > 1 ? cmd[1] : "");
					}
					return Ok($"sh: {cmd[0]}: not found");
				}
			}
		}
	}
}
