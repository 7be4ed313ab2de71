// Stand-in for the fire cloud: runs the server on 127.0.0.1 until Ctrl+C.
// dotnet run --project stubs/CloudServer -- [port=5055] [seed.json]
using System;
using System.Threading;

namespace CloudServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			using var server = new Server(args.Length > 1 ? args[1] : null);
			server.Start(args.Length > 0 ? int.Parse(args[0]) : 5055);
			server.Store.Message += (system, msg) => Console.WriteLine($"ws -> system {system}: {msg["Type"]} {msg["Data"]["Category"]}");
			Console.WriteLine($"Fire cloud stand-in on {server.BaseUrl} (REST /rest, DATA /data, PUSH /push, WebSocket /ws). Ctrl+C stops it.");
			var done = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => done.Set();
			done.Wait();
		}
	}
}
