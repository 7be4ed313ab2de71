// Stand-in for Android, the host: launches MainActivity as Android would (intent extras from the command line,
// name=value), prints the screen outline, then reads the user's touches from standard input, one a line:
// tap <x:Name or visible text> | type <x:Name or "placeholder"> <text> | network none|internet | back | quit. After each it prints the screen again, and
// again whenever another page, popup or alert comes up by itself while it waits for the next line.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Android.Content;
using PriviRo.Droid;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
	public static class Program
	{
		static string shownPages;

		public static int Main(string[] args)
		{
			var intent = new Intent();
			foreach (string arg in args)
			{
				string[] kv = arg.Split('=', 2);
				if (kv.Length == 2) intent.PutExtra(kv[0], kv[1]);
			}
			var input = new BlockingCollection<string>();
			new Thread(() => { string l; while ((l = Console.ReadLine()) != null) input.Add(l); input.CompleteAdding(); }) { IsBackground = true }.Start();
			Screen.Attach();
			var activity = new MainActivity();
			activity.PerformCreate(intent);
			Show();
			while (true)
			{
				if (!input.TryTake(out string line, 200))
				{
					if (input.IsCompleted) return 0;
					Screen.RunUntilIdle(TimeSpan.FromMilliseconds(100));
					if (Pages() != shownPages) Show();
					continue;
				}
				string[] parts = line.Trim().Split(' ', 2);
				string rest = parts.Length > 1 ? parts[1].Trim() : "";
				switch (parts[0])
				{
					case "": continue;
					case "quit": return 0;
					case "tap":
						if (!Screen.Tap(rest)) Console.WriteLine("! nothing to tap: " + rest);
						break;
					case "type":
						// the target may be quoted when it has spaces: type "First name" Carla
						string[] nt = rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0
							? new[] { rest.Substring(1, rest.IndexOf('"', 1) - 1), rest.Substring(rest.IndexOf('"', 1) + 1).Trim() }
							: rest.Split(' ', 2);
						if (!Screen.Type(nt[0], nt.Length > 1 ? nt[1] : "")) Console.WriteLine("! nothing to type into: " + nt[0]);
						break;
					case "back":
						activity.OnBackPressed();
						if (activity.IsFinishing) { Console.WriteLine("(the app closed)"); return 0; }
						break;
					case "network":
						// the phone's network goes down (none) or comes back (internet)
						Xamarin.Essentials.Connectivity.NetworkAccess = rest == "none" ? Xamarin.Essentials.NetworkAccess.None : Xamarin.Essentials.NetworkAccess.Internet;
						break;
					default:
						Console.WriteLine("! commands: tap <name or text> | type <name> <text> | network none|internet | back | quit");
						break;
				}
				Show();
			}
		}

		// The pages, popups and alerts on the screen (not their contents).
		static string Pages() => string.Join("\n", Screen.Outline().Split('\n').Where(l => l.TrimStart().StartsWith("==") || l.StartsWith("[")));

		static void Show()
		{
			Screen.RunUntilIdle(TimeSpan.FromSeconds(15));
			string outline = Screen.Outline();
			shownPages = Pages();
			Console.WriteLine("----------------------------------------");
			Console.Write(outline);
			Console.WriteLine("> ");
		}
	}
}
