// Stand-in for the fire cloud (the SellaNex/Talmenex cloud behind SellaNex.TalmenexAPI): the in-memory store, seeded from
// seed.json, and the methods of the ?req= envelope, written from what the client sends and parses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public class Reply
	{
		public JObject Json;
		public byte[] Bytes;
		public string ContentType;
	}

	public partial class Store
	{
		// ErrorCode values the client knows
		public const int NOERROR = 0, BADMETHOD = 2, EXCEPTION = 6, MISSINGPARAMETER = 3, BADPARAMETER = 4, AUTHFAILED = 17, USERDISABLED = 18, INVALIDTOKEN = 19,
			NOUSERROLE = 20, NOINSTALLERROLE = 21, TOKENEXPIRED = 27, INVALIDPUSHTOKEN = 29, RPCCONNERROR = 32, DEVNOMAPS = 68, DEVNOONVIF = 70, CUSTOMEREXISTS = 128;
		const int INSTALLER = 2;

		public class Fail : Exception { public int Code; public Fail(int code, string msg) : base(msg) { Code = code; } }

		public class Session
		{
			public uint Id, UserId;
			public string Token, ClientId, ClientName, ClientInfo, Created;
			public bool Expired, Dead;
		}

		public readonly JObject Root;
		public string BaseUrl = "";
		public int Badge;
		public readonly Dictionary<string, (uint UserId, string Class, string AppId)> PushTokens = new Dictionary<string, (uint, string, string)>();
		public readonly List<string> Pushes = new List<string>();
		public readonly Dictionary<uint, SortedSet<int>> Coils = new Dictionary<uint, SortedSet<int>>();
		/// <summary>A WebSocket message for the users who see the system</summary>
		public event Action<uint, JObject> Message;

		readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		readonly Dictionary<string, uint> jwts = new Dictionary<string, uint>();
		readonly Dictionary<string, byte[]> avatars = new Dictionary<string, byte[]>();
		readonly Dictionary<ulong, int> leds = new Dictionary<ulong, int>();
		readonly Dictionary<string, object> timedBypasses = new Dictionary<string, object>();
		readonly Dictionary<uint, List<(string Name, byte[] Data)>> checklistFiles = new Dictionary<uint, List<(string, byte[])>>();
		readonly Dictionary<uint, SortedDictionary<string, (byte[] Data, string Date)>> ftp = new Dictionary<uint, SortedDictionary<string, (byte[], string)>>();
		uint nextSession = 1;

		JArray Users => (JArray)Root["users"];
		JArray Systems => (JArray)Root["systems"];
		JArray Events => (JArray)Root["events"];
		JArray Notes => (JArray)Root["notes"];
		JArray Customers => (JArray)Root["customers"];
		JArray Calendar => (JArray)Root["calendar"];
		JArray Checklists => (JArray)Root["checklists"];

		public Store(string seedPath)
		{
			Root = (JObject)Parse(File.ReadAllText(seedPath));
			// the seed's dates move by whole days so that its "seedNow" is today
			int days = (DateTime.UtcNow.Date - Date(Root["seedNow"] ?? Now()).Date).Days;
			foreach (var v in Root.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String && System.Text.RegularExpressions.Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\dT")))
				v.Value = Date(v).AddDays(days).ToString("yyyy-MM-ddTHH:mm:ssZ");
			foreach (JObject u in Users.Where(u => (string)u["AvatarTimestamp"] != ""))
				avatars["u" + u["Id"]] = Avatar((uint)u["Id"]);
			string now = Now();
			foreach (var sys in (Root["ftp"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
				ftp[uint.Parse(sys.Name)] = new SortedDictionary<string, (byte[], string)>(((JObject)sys.Value).Properties()
					.ToDictionary(f => f.Name, f => (f.Value.Type == JTokenType.Null ? null : Encoding.UTF8.GetBytes((string)f.Value), now)));
		}

		public static JToken Parse(string json) => JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });
		static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
		static DateTime Date(JToken t) => DateTimeOffset.Parse((string)t, CultureInfo.InvariantCulture).UtcDateTime;
		static bool HasDate(JToken t) => !string.IsNullOrEmpty((string)t);
		static byte[] Avatar(uint seed) => Files.Png(16, 16, (x, y) => (x - 8) * (x - 8) + (y - 6) * (y - 6) < 12 || (y > 11 && Math.Abs(x - 8) < 6) ? (int)(0x204080 + seed * 0x1F3D) & 0xFFFFFF : 0xF0F0F0);

		/// <summary>Marks every session's token expired (the client must renew it; past renewal too when dead: the renewal is refused)</summary>
		public void ExpireTokens(bool dead = false) { lock (this) foreach (var s in sessions.Values) { s.Expired = true; s.Dead = dead; } }

		/// <summary>Brings a system's connection up or down, as the cloud sees it, and says so on the WebSocket</summary>
		public void SetOnline(uint system, bool online)
		{
			lock (this) {
				Systems.Cast<JObject>().First(s => (uint)s["Id"] == system)["NetworkStatus"] = online ? 4 : 1;
				Push(system, "ALERT", "UPDATE", online ? "OK" : "UNREACH", false, 0, 0, 0, 0);
			}
		}

		/// <summary>The user id of a valid WebSocket token, else null</summary>
		public uint? WsUser(string token) { lock (this) return sessions.TryGetValue(token ?? "", out var s) && !s.Expired ? s.UserId : (uint?)null; }

		public bool CanSee(uint userId, uint systemId) { lock (this) return Visible(User(userId)).Any(s => (uint)s["Id"] == systemId); }

		JObject User(uint id) => Users.Cast<JObject>().First(u => (uint)u["Id"] == id);

		// The systems (or the devices of another list of the seed) that a user sees: an installer those it controls, a user those bound to it
		IEnumerable<JObject> Visible(JObject u, string list = "systems") => ((Root[list] as JArray) ?? new JArray()).Cast<JObject>().Where(s => (int)u["Role_Id"] == INSTALLER ?
			(int)s["ControlledBy"] == (int)u["Id"] : (u["_Devices"] as JArray)?.Any(d => (uint)d == (uint)s["Id"]) == true);

		// Params
		static JToken V(JObject p, string k) => p[k] == null || p[k].Type == JTokenType.Null ? null : p[k];
		static uint? U(JObject p, string k) => V(p, k) == null ? null : (uint?)V(p, k);
		static int? I(JObject p, string k) => V(p, k) == null ? null : (int?)V(p, k);
		static string S(JObject p, string k) => (string)V(p, k);
		static uint Req(JObject p, string k) => U(p, k) ?? throw new Fail(MISSINGPARAMETER, "Missing parameter " + k);
		static ulong[] Ids(JObject p, string k) => (V(p, k) as JArray)?.Select(t => (ulong)t).ToArray();

		// Replies
		static JObject Head(int status, string msg) => new JObject { ["Status"] = status, ["ErrMsg"] = msg, ["ts"] = Now() };
		static Reply Ok(JToken data = null) { var j = Head(NOERROR, ""); if (data != null) j["Data"] = data; return new Reply { Json = j }; }
		static Reply Bin(byte[] bytes, string type) => new Reply { Bytes = bytes, ContentType = type };

		// Public view of an object: server-only (_) keys and, with noContainers, nested objects left out
		static JObject Out(JObject o, bool noContainers = false)
		{
			var r = new JObject();
			foreach (var pr in o.Properties())
				if (!pr.Name.StartsWith("_") && !(noContainers && pr.Value is JContainer))
					r[pr.Name] = pr.Value.DeepClone();
			return r;
		}

		JObject Sys(JObject u, uint id) => Visible(u).FirstOrDefault(s => (uint)s["Id"] == id) ?? throw new Fail(BADPARAMETER, "Unknown system " + id);
		static JObject Online(JObject sys) => (int)sys["NetworkStatus"] == 4 ? sys : throw new Fail(RPCCONNERROR, "System " + sys["Id"] + " is not connected");
		static JObject Panel(JObject sys, uint local) => sys["Panels"].Cast<JObject>().FirstOrDefault(p => (ulong)p["Id"] == (uint)sys["Id"] * 1000ul + local)
			?? throw new Fail(BADPARAMETER, "Unknown panel " + local);
		static IEnumerable<JObject> Kids(JObject o, string kind) => (o[kind] as JArray)?.Cast<JObject>() ?? Enumerable.Empty<JObject>();
		static IEnumerable<JObject> Points(JObject panel) => Kids(panel, "Loops").SelectMany(l => Kids(l, "Points"));
		static JObject Item(IEnumerable<JObject> items, ulong uid) => items.FirstOrDefault(i => (ulong)i["Id"] == uid) ?? throw new Fail(BADPARAMETER, "Unknown object " + uid);
		// A point's UId from its item (132 on a loop, 133-136 on an IFM module) and address (module or loop index << 8, then the point)
		static JObject ZoneOf(JObject panel, JObject pt) => (int)pt["ZoneId"] < 0 ? null : Kids(panel, "Zones").FirstOrDefault(z => (ulong)z["Id"] == (ulong)panel["Id"] * 10000 + (ulong)(int)pt["ZoneId"]);
		static ulong PointUId(JObject panel, uint address, uint item = 132) => (ulong)panel["Id"] * 100000000ul + ((item == 132 ? 0 : item) * 100 + (address >> 8)) * 1000ul + (address & 0xFF);
		static readonly Dictionary<uint, uint> ifmBlocks = new Dictionary<uint, uint> { [133] = 32, [134] = 128, [135] = 64, [136] = 168 };
		/// <summary>A point's item and the Block that its alerts carry</summary>
		static (uint Item, uint Block) Where(ulong pointUId)
		{
			uint loopTypeIdx = (uint)(pointUId / 1000 % 100000), type = loopTypeIdx / 100, idx = loopTypeIdx % 100;
			return type == 0 ? (132, idx) : (type, ifmBlocks[type] + idx);
		}
		/// <summary>Whether a point reads an input and drives an output, by its PointType</summary>
		static (bool In, bool Out) IO(JObject pt)
		{
			int t = (int)pt["Type"];
			bool none = t == 25 || t == 26 || t == 255, output = t == 3 || t == 5 || t == 21 || t == 23, input = t == 1 || t == 2 || t == 6 || t == 20 || t == 24 || t == 27;
			return (!none && !output, !none && !input);
		}
		static uint Local(JObject panel) => (uint)((ulong)panel["Id"] % 1000);
		static bool Flag(JToken t) => t != null && (t.Type == JTokenType.Boolean ? (bool)t : (int)t != 0);

		public Reply Call(string method, JObject p, string token, string clientId, List<(string Name, byte[] Data)> files)
		{
			p ??= new JObject();
			lock (this) {
				try {
					if (method == "RegisterClient")
						return RegisterClient(p, clientId);
					if (!sessions.TryGetValue(token ?? "", out var s))
						throw new Fail(INVALIDTOKEN, "Invalid token");
					if (method == "RenewToken") {
						if (s.Dead)
							throw new Fail(TOKENEXPIRED, "Token expired");
						sessions.Remove(s.Token);
						s.Token = Guid.NewGuid().ToString("N");
						s.Expired = false;
						sessions[s.Token] = s;
						return Ok(new JObject { ["Token"] = s.Token });
					}
					if (s.Expired)
						throw new Fail(TOKENEXPIRED, "Token expired");
					return Dispatch(method, p, s, User(s.UserId), files ?? new List<(string, byte[])>());
				}
				catch (Fail f) {
					return new Reply { Json = Head(f.Code, f.Message) };
				}
				catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException) {
					return new Reply { Json = Head(EXCEPTION, e.Message) };
				}
			}
		}

		Reply RegisterClient(JObject p, string clientId)
		{
			var u = Users.Cast<JObject>().FirstOrDefault(x => (string)x["Username"] == S(p, "Username") && (string)x["_Password"] == S(p, "Password"))
				?? throw new Fail(AUTHFAILED, "Wrong user name or password");
			if (!(bool)u["Enabled"])
				throw new Fail(USERDISABLED, "User disabled");
			if (I(p, "Role") is int role && role != (int)u["Role_Id"])
				throw new Fail(NOUSERROLE, "The user has not the requested role");
			var s = new Session { Id = nextSession++, UserId = (uint)u["Id"], Token = Guid.NewGuid().ToString("N"), ClientId = S(p, "ClientId") ?? clientId,
				ClientName = S(p, "ClientName"), ClientInfo = S(p, "ClientInfo"), Created = Now() };
			sessions[s.Token] = s;
			return Ok(new JObject { ["Token"] = s.Token });
		}

		void Push(uint system, string type, string dataType, string category, bool restore, uint panel, uint block, uint point, uint zone, string data = "", ulong eventId = 0)
		{
			var msg = new JObject {
				["Type"] = type, ["ts"] = Now(),
				["Data"] = new JObject {
					["DeviceEvent_Id"] = eventId, ["Device_Id"] = system, ["Connection"] = 0, ["EventDate"] = Now(), ["Type"] = dataType, ["Category"] = category,
					["IsRestore"] = restore, ["Class"] = 0, ["AreaMask"] = 0,
					["Payload"] = new JObject { ["Block"] = block, ["Cluster"] = 0, ["Panel"] = panel, ["Point"] = point, ["Zone"] = zone },
					["Data"] = data, ["Info"] = "" } };
			var handler = Message;
			Task.Run(async () => { await Task.Delay(300); handler?.Invoke(system, msg); });
		}

		void Alert(JObject sys, JObject panel, string category, bool restore, uint block, uint point, uint zone) =>
			Push((uint)sys["Id"], "ALERT", "STD", category, restore, Local(panel), block, point, zone);
	}
}
