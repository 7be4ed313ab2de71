// Stand-in for the fire panels behind the cloud, which the cloud only relays: what a panel reports on its own (its connection going
// down or up, an alarm or a fault from a point, a point walked while its zone is in test), asked for with a form post to /panel/<what>.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public partial class Store
	{
		/// <summary>A panel's report: up or down (system), alarm, fault (system, point, restore=1 ends it) or walk (system, point).
		/// The point is its UId or name. Returns null when done, else what is wrong.</summary>
		public string PanelReport(string what, Func<string, string> form)
		{
			lock (this) {
				var sys = Systems.Cast<JObject>().FirstOrDefault(s => (string)s["Id"] == form("system"));
				if (sys == null)
					return "Unknown system " + form("system");
				if (what == "up" || what == "down") {
					SetOnline((uint)sys["Id"], what == "up");
					return null;
				}
				var (panel, pt) = Kids(sys, "Panels").SelectMany(x => Points(x).Select(o => (x, o)))
					.FirstOrDefault(x => (string)x.o["Id"] == form("point") || string.Equals((string)x.o["Name"], form("point"), StringComparison.OrdinalIgnoreCase));
				if (pt == null)
					return "Unknown point " + form("point");
				if ((int)sys["NetworkStatus"] != 4)
					return "The system is not connected";
				var zone = ZoneOf(panel, pt);
				switch (what) {
					case "alarm": { // until the system is reset
						pt["AlarmStatus"] = 3;
						if (zone != null)
							zone["AlarmStatus"] = 3;
						var e = AddEvent(sys, "STD", "ALARM", "Fire alarm - " + pt["Name"], 1, 0, true, panel, pt);
						PointAlert(sys, panel, pt, "STD", "ALARM", false, (ulong)e["Id"]);
						return null;
					}
					case "fault": {
						bool restore = form("restore") == "1";
						pt["FaultStatus"] = restore ? 0 : 1;
						if (zone != null)
							zone["FaultStatus"] = Points(panel).Any(x => x["ZoneId"].Equals(pt["ZoneId"]) && Flag(x["FaultStatus"])) ? 1 : 0;
						ulong eventId = 0;
						if (restore)
							foreach (var old in Events.Where(x => Flag(x["Active"]) && (int)x["Group"] == 1 && x["ObjectId"].Equals(pt["Id"])))
								old["Active"] = 0;
						else
							eventId = (ulong)AddEvent(sys, "STD", "FAULT", "Fault - " + pt["Name"], 2, 1, true, panel, pt)["Id"];
						PointAlert(sys, panel, pt, "STD", "FAULT", restore, eventId);
						return null;
					}
					case "walk": { // a detector's input and a point's output report themselves as tested
						if (zone == null || !Flag(zone["Test"]))
							return "The point's zone is not in test";
						var (input, output) = IO(pt);
						if (input)
							Walked(sys, panel, pt, "TEST_START");
						if (output)
							Walked(sys, panel, pt, "OUTPUT_ACT_TEST");
						return null;
					}
				}
				return "Unknown report " + what;
			}
		}

		// A point tested during a walk test: logged and told to the pages (also when an output is switched on while its zone is in test)
		void Walked(JObject sys, JObject panel, JObject pt, string category)
		{
			var e = AddEvent(sys, "USER", category, "Walk test - " + pt["Name"], 0, 4, false, panel, pt);
			PointAlert(sys, panel, pt, "USER", category, false, (ulong)e["Id"]);
		}

		// An alert about a point, addressed as the app's WSPayload reads it
		void PointAlert(JObject sys, JObject panel, JObject pt, string dataType, string category, bool restore, ulong eventId) =>
			Push((uint)sys["Id"], "ALERT", dataType, category, restore, Local(panel), Where((ulong)pt["Id"]).Block, (uint)((ulong)pt["Id"] % 1000),
				(uint)Math.Max(0, (int)pt["ZoneId"]), "", eventId);
	}
}
