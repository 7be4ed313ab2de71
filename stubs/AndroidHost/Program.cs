// Stand-in for Android, the host: launches MainActivity as Android would (intent extras from the command line,
// name=value), prints the screen outline, then reads the user's touches from standard input, one a line:
// tap <target> | type <target> <text> | longpress <target> | touch <target> <x>,<y> | scroll <target> | pick <path> |
// location <lat>,<lng> | intent name=value ... | network none|internet | back | quit. A target is an x:Name, a visible text or a kind as the outline
// prints it ("quoted" when it has spaces and text follows), "@N target" the N-th match. After each it prints the screen
// again, and again whenever another page, popup or alert comes up by itself while it waits for the next line. A line typed
// ahead is played no sooner than a second after the screen it acts on, as a person taps what they see (the app goes on meanwhile).
// It also plays the Android head's platform effects (LongPressedEffect, TouchEffect) for longpress and touch.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Content;
using PriviRo.Droid;
using PriviRo.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
	public static class Program
	{
		static string shownPages;
		static DateTime shownAt;

		public static int Main(string[] args)
		{
			var intent = Extras(args);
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
				while (DateTime.UtcNow < shownAt.AddSeconds(1)) Screen.RunUntilIdle(shownAt.AddSeconds(1) - DateTime.UtcNow);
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
						var (target, text) = SplitTarget(rest);
						if (!Screen.Type(target, text)) Console.WriteLine("! nothing to type into: " + target);
						break;
					case "longpress":
						// the Android head's LongPressedEffect: a long click runs the element's command
						var pressed = Screen.Find(rest, e => LongPressedEffect.GetCommand(e) != null);
						if (pressed == null) { Console.WriteLine("! nothing to long-press: " + rest); break; }
						object parameter = LongPressedEffect.GetCommandParameter(pressed);
						if (LongPressedEffect.GetCommand(pressed).CanExecute(parameter)) LongPressedEffect.GetCommand(pressed).Execute(parameter);
						break;
					case "touch":
						Touch(rest);
						break;
					case "scroll":
						if (!Screen.Scroll(rest)) Console.WriteLine("! no list to scroll: " + rest);
						break;
					case "pick":
						// the file (or photo) the user picks next; "pick" alone cancels
						string picked = rest.Trim('"').Length == 0 ? null : Path.GetFullPath(rest.Trim('"'));
						if (picked != null && !File.Exists(picked)) { Console.WriteLine("! no such file: " + picked); continue; }
						Xamarin.Essentials.FilePicker.PickedFilePath = Plugin.Media.CrossMedia.PickedPhotoPath = picked;
						Console.WriteLine(picked == null ? "(the next pick is cancelled)" : "(the next pick: " + picked + ")");
						continue;
					case "location":
						string[] ll = rest.Split(',');
						if (ll.Length != 2 || !double.TryParse(ll[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) || !double.TryParse(ll[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
						{ Console.WriteLine("! location <lat>,<lng>"); continue; }
						Xamarin.Essentials.Geolocation.LastKnownLocation = new Xamarin.Essentials.Location(lat, lng);
						Console.WriteLine($"(the device is at {lat.ToString(CultureInfo.InvariantCulture)},{lng.ToString(CultureInfo.InvariantCulture)})");
						continue;
					case "intent":
						// a notification reaching the running app (name=value, "quoted" values may have spaces)
						activity.PerformNewIntent(Extras(Regex.Matches(rest, @"[^\s=]+=(""[^""]*""|\S*)").Select(m => m.Value.Replace("\"", "")).ToArray()));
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
						Console.WriteLine("! commands: tap <target> | type <target> <text> | longpress <target> | touch <target> <x>,<y> | scroll <target> | pick <path> | location <lat>,<lng> | intent name=value ... | network none|internet | back | quit");
						break;
				}
				Show();
			}
		}

		static Intent Extras(string[] args)
		{
			var intent = new Intent();
			foreach (string arg in args)
			{
				string[] kv = arg.Split('=', 2);
				if (kv.Length == 2) intent.PutExtra(kv[0], kv[1]);
			}
			return intent;
		}

		// "[@N ]target text" or "[@N ]"quoted target" text": the target (with its @N) and the text.
		static (string target, string text) SplitTarget(string rest)
		{
			var at = Regex.Match(rest, @"^@\d+\s+");
			rest = rest.Substring(at.Length);
			string[] nt = rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0
				? new[] { rest.Substring(1, rest.IndexOf('"', 1) - 1), rest.Substring(rest.IndexOf('"', 1) + 1).Trim() }
				: rest.Split(' ', 2);
			return (at.Value + nt[0], nt.Length > 1 ? nt[1] : "");
		}

		// The Android head's TouchEffect: a finger put down and lifted at x,y of the element (or the view under it that has the effect).
		static void Touch(string rest)
		{
			int sp = rest.LastIndexOf(' ');
			string[] xy = sp < 0 ? new string[0] : rest.Substring(sp + 1).Split(',');
			if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) || !double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
			{ Console.WriteLine("! touch <target> <x>,<y>"); return; }
			var touched = Screen.Find(rest.Substring(0, sp), e => TouchEffectOf(e) != null);
			if (touched == null) { Console.WriteLine("! nothing to touch: " + rest.Substring(0, sp)); return; }
			var (effect, owner) = TouchEffectOf(touched).Value;
			foreach (var type in new[] { TouchActionType.Pressed, TouchActionType.Released })
				effect.OnTouchAction(owner, new TouchActionEventArgs(1, type, new Point(x, y)));
		}

		static (TouchEffect, Element)? TouchEffectOf(Element e)
		{
			for (var x = e; x != null && !(x is Page); x = x.Parent)
				if (x.Effects.OfType<TouchEffect>().FirstOrDefault() is TouchEffect fx) return (fx, x);
			return null;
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
			shownAt = DateTime.UtcNow;
		}
	}
}
