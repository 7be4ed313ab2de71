// Stand-in for the fire cloud (the SellaNex/Talmenex cloud behind SellaNex.TalmenexAPI): its endpoints on 127.0.0.1.
// REST at /rest and DATA at /data (the ?req= envelope, dispatched on Method), PUSH at /push/<method>, WebSocket at /ws;
// /panel/<what> lets a user play a fire panel's part (form posts, see Panel.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public class Server : IDisposable
	{
		class Client { public WebSocket Ws; public uint UserId; public SemaphoreSlim Lock = new SemaphoreSlim(1); }

		public Store Store { get; }
		public string BaseUrl { get; private set; }
		public int Port { get; private set; }
		/// <summary>Cancelled when the host stops (Ctrl+C, SIGTERM or Dispose)</summary>
		public CancellationToken Stopping => app.Lifetime.ApplicationStopping;

		WebApplication app;
		readonly List<Client> clients = new List<Client>();
		readonly CancellationTokenSource stop = new CancellationTokenSource();

		public Server(string seedPath = null)
		{
			Store = new Store(seedPath ?? Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "seed.json"));
			Store.Message += (system, msg) => _ = Broadcast(system, msg);
		}

		/// <summary>Serves on 127.0.0.1:port (0 = any free port); returns the port</summary>
		public int Start(int port = 0)
		{
			var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
			builder.Logging.ClearProviders();
			builder.WebHost.ConfigureKestrel(k => {
				k.Listen(IPAddress.Loopback, port);
				k.Limits.MaxRequestLineSize = 256 * 1024; // whole objects travel in the query
				k.Limits.MaxRequestHeadersTotalSize = 512 * 1024;
			});
			app = builder.Build();
			app.UseWebSockets();
			app.Run(Handle);
			app.StartAsync().GetAwaiter().GetResult();
			Port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
			BaseUrl = "http://127.0.0.1:" + Port;
			Store.BaseUrl = BaseUrl;
			return Port;
		}

		async Task Handle(HttpContext ctx)
		{
			string path = ctx.Request.Path.Value ?? "";
			if (path == "/rest" || path == "/data")
				await Envelope(ctx);
			else if (path.StartsWith("/push/") && ctx.Request.Method == "POST")
				await Push(ctx, path.Substring(6));
			else if (path == "/ws")
				await WebSocket(ctx);
			else if (path.StartsWith("/panel/") && ctx.Request.Method == "POST")
				await Panel(ctx, path.Substring(7));
			else if (path == "/privacy" || path == "/terms") {
				ctx.Response.ContentType = "text/html; charset=utf-8";
				await ctx.Response.WriteAsync($"<html><body><h1>{(path == "/terms" ? "Terms of service" : "Privacy policy")}</h1><p>Revision {Store.Root["privacyRevision"]}</p></body></html>");
			}
			else if (path == "/img/test-user-photo.png") // the default user photo: a blank placeholder
				await ctx.Response.Body.WriteAsync(Files.Png(64, 64, (x, y) => 0xE0E0E0));
			else
				ctx.Response.StatusCode = 404;
		}

		static JObject Request(HttpContext ctx)
		{
			try { return Store.Parse(ctx.Request.Query["req"].ToString()) as JObject; }
			catch (JsonException) { return null; }
		}

		async Task Envelope(HttpContext ctx)
		{
			JObject env = Request(ctx);
			var files = new List<(string, byte[])>();
			if (ctx.Request.HasFormContentType)
				foreach (var f in (await ctx.Request.ReadFormAsync()).Files) {
					var ms = new MemoryStream();
					await f.CopyToAsync(ms);
					files.Add((f.FileName, ms.ToArray()));
				}
			Reply r = env == null ? new Reply { Json = new JObject { ["Status"] = Store.BADPARAMETER, ["ErrMsg"] = "Missing or bad req", ["ts"] = DateTime.UtcNow.ToString("O") } }
				: Store.Call((string)env["Method"], env["Params"] as JObject, (string)env["Token"], (string)env["ClientId"], files);
			if (r.Bytes != null) {
				ctx.Response.ContentType = r.ContentType;
				await ctx.Response.Body.WriteAsync(r.Bytes);
			}
			else {
				ctx.Response.ContentType = "application/json";
				await ctx.Response.WriteAsync(r.Json.ToString(Formatting.None));
			}
		}

		// PUSH: form posts, answered with lower-case status/errmsg
		async Task Push(HttpContext ctx, string method)
		{
			var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
			string F(string k) => form?[k].ToString() ?? "";
			int status = 0;
			string msg = "";
			lock (Store) {
				switch (method) {
					case "activate":
						if (F("token") == "") { status = Store.INVALIDPUSHTOKEN; msg = "Missing push token"; }
						else if (F("username") == "" && F("password") == "")
							Store.PushTokens.Remove(F("token"));
						else if (Store.WsUser(F("password")) is uint uid)
							Store.PushTokens[F("token")] = (uid, F("class"), F("appid"));
						else { status = Store.AUTHFAILED; msg = "Unknown client"; }
						break;
					case "resetbadge": Store.Badge = 0; break;
					case "setbadge":
						if (int.TryParse(F("badge"), out int b)) Store.Badge = b; else { status = Store.MISSINGPARAMETER; msg = "Missing badge"; }
						break;
					default: status = Store.BADMETHOD; msg = "Unknown method " + method; break;
				}
			}
			ctx.Response.ContentType = "application/json";
			await ctx.Response.WriteAsync(new JObject { ["status"] = status, ["errmsg"] = msg }.ToString(Formatting.None));
		}

		// A panel's report: form fields system, point, restore; answered in plain text
		async Task Panel(HttpContext ctx, string what)
		{
			var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
			string error = Store.PanelReport(what, k => form?[k].ToString() ?? "");
			ctx.Response.StatusCode = error == null ? 200 : 400;
			ctx.Response.ContentType = "text/plain";
			await ctx.Response.WriteAsync((error ?? "ok") + "\n");
		}

		// WebSocket: the envelope's token opens it; the client's "@" keep-alives are read and dropped
		async Task WebSocket(HttpContext ctx)
		{
			uint? user = ctx.WebSockets.IsWebSocketRequest ? Store.WsUser((string)Request(ctx)?["Token"]) : null;
			if (user == null) {
				ctx.Response.StatusCode = ctx.WebSockets.IsWebSocketRequest ? 401 : 400;
				return;
			}
			using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
			var c = new Client { Ws = ws, UserId = user.Value };
			lock (clients) clients.Add(c);
			var buf = new byte[4096];
			try {
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, ctx.RequestAborted);
				while (ws.State == WebSocketState.Open) {
					var r = await ws.ReceiveAsync(buf, cts.Token);
					if (r.MessageType == WebSocketMessageType.Close)
						break;
					if (r.Count == 1 && buf[0] == '@') // keep-alive: answered in kind
						await Send(c, buf[..1]);
				}
			}
			catch (Exception e) when (e is OperationCanceledException || e is WebSocketException) { }
			finally { lock (clients) clients.Remove(c); }
		}

		async Task Broadcast(uint system, JObject msg)
		{
			byte[] text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
			Client[] to;
			lock (clients) to = clients.ToArray();
			foreach (var c in to.Where(c => Store.CanSee(c.UserId, system)))
				await Send(c, text);
		}

		async Task Send(Client c, byte[] text)
		{
			await c.Lock.WaitAsync();
			try { await c.Ws.SendAsync(text, WebSocketMessageType.Text, true, stop.Token); }
			catch (Exception e) when (e is OperationCanceledException || e is WebSocketException || e is ObjectDisposedException) { }
			finally { c.Lock.Release(); }
		}

		public void Dispose()
		{
			stop.Cancel();
			if (app != null) {
				app.StopAsync().Wait();
				((IDisposable)app).Dispose();
				app = null;
			}
		}
	}
}
