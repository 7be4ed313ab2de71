// Stand-in for the fire cloud: runs the server on 127.0.0.1 until Ctrl+C or SIGTERM.
// dotnet run --project stubs/CloudServer -- [port=5055] [seed.json]
using System;

namespace CloudServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			using var server = new Server(args.Length > 1 ? args[1] : null);
			server.Start(args.Length > 0 ? int.Parse(args[0]) : 5055);
			server.Store.Message += (system, msg) => Console.WriteLine($"ws -> system {system}: {msg["Type"]} {msg["Data"]["Category"]}");
			Console.WriteLine($"Fire cloud stand-in on {server.BaseUrl} (REST /rest, DATA /data, PUSH /push, WebSocket /ws, the panels' reports at /panel/<what>). Ctrl+C stops it.");
			server.Stopping.WaitHandle.WaitOne(); // the web host turns Ctrl+C and SIGTERM into a stop
		}
	}
}
