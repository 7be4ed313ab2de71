// Stand-in for the fire cloud: the agenda's schedules and tasks (CalendarPage's agenda), kept per user in the store
// ("schedules", "tasks") as the client sends them; the client's methods GetSchedules/SetSchedule/DeleteSchedule, GetTasks/SetTask.
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public partial class Store
	{
		// The reply of an agenda method, else null
		Reply Agenda(string method, JObject p, uint uid)
		{
			switch (method) {
				case "GetSchedules": return Ok(new JArray(Mine("schedules", uid).Where(s => Day(s["Start"]) <= Day(p["EndDate"]) && Day(s["End"]) >= Day(p["StartDate"])).Select(s => Out(s))));
				case "GetTasks": return Ok(new JArray(Mine("tasks", uid).Where(t => Day(t["Date"]) <= Day(p["EndDate"]) && Day(t["Date"]) >= Day(p["StartDate"])).Select(t => Out(t))));
				case "SetSchedule": return Ok(Keep("schedules", "s", uid, p));
				case "SetTask": return Ok(Keep("tasks", "t", uid, p));
				case "DeleteSchedule": Find("schedules", uid, S(p, "Id")).Remove(); return Ok();
			}
			return null;
		}

		JArray Kept(string kind) => (JArray)(Root[kind] ??= new JArray());
		System.Collections.Generic.IEnumerable<JObject> Mine(string kind, uint uid) => Kept(kind).Cast<JObject>().Where(o => (uint)o["_Owner"] == uid);
		JObject Find(string kind, uint uid, string id) => Mine(kind, uid).FirstOrDefault(o => (string)o["Id"] == id) ?? throw new Fail(BADPARAMETER, "Unknown item " + id);
		// the day as the client meant it (its own offset)
		static DateTime Day(JToken t) => DateTimeOffset.Parse((string)t ?? throw new Fail(MISSINGPARAMETER, "Missing date"), CultureInfo.InvariantCulture).Date;

		// Stores a new item (no Id) or replaces the user's item with that Id; answers its Id
		string Keep(string kind, string prefix, uint uid, JObject p)
		{
			var item = (JObject)p.DeepClone();
			item["_Owner"] = uid;
			if (S(p, "Id") is string id)
				Find(kind, uid, id).Replace(item);
			else {
				item["Id"] = prefix + (Kept(kind).Select(o => int.Parse(((string)o["Id"]).Substring(1))).DefaultIfEmpty(0).Max() + 1);
				Kept(kind).Add(item);
			}
			return (string)item["Id"];
		}
	}
}
