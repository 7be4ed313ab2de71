// Stand-in for the Xamarin.Forms renderer: a text outline of what is shown, taps, typing and scrolling, and the main-thread pump.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Xamarin.Forms.Internals
{
	public static class Screen
	{
		// Providers of overlay pages shown above the current page (the popup stand-in registers one).
		public static readonly List<Func<IEnumerable<Page>>> OverlayProviders = new List<Func<IEnumerable<Page>>>();
		// Describers of the library views the outline shows (the SkiaSharp canvas registers one): their text after the kind, or null.
		public static readonly List<Func<Element, string>> Describers = new List<Func<Element, string>>();
		static readonly List<string> records = new List<string>();

		// Records an external action (browser, e-mail, ...) so the outline shows it.
		public static void Record(string line) { lock (records) records.Add(line); }
		// The external actions recorded so far.
		public static IReadOnlyList<string> Recorded { get { lock (records) return records.ToList(); } }

		sealed class Node
		{
			public int Depth;
			public string Line;
			public string Name;
			public string Text;
			public object Target;
			public Action Tap;
		}

		// Makes the calling thread the UI thread (call before starting the app; RunUntilIdle does it too).
		public static void Attach() => Dispatcher.MakeMainThread();

		// The page shown now (modal top, shell content's navigation top, navigation top).
		public static Page CurrentPage
		{
			get
			{
				var chain = Application.Current?.ShownChain();
				return chain == null || chain.Count == 0 ? null : chain[chain.Count - 1];
			}
		}

		// The text outline of the screen: current page, its visible elements, list rows, popups, dialogs, recorded actions.
		public static string Outline()
		{
			var sb = new StringBuilder();
			foreach (var n in Nodes(true).Where(n => n.Line != null)) sb.Append(new string(' ', n.Depth * 2)).AppendLine(n.Line);
			lock (records) if (records.Count > 0) { sb.AppendLine("recorded:"); foreach (var r in records) sb.Append("  ").AppendLine(r); }
			return sb.ToString();
		}

		// Taps the element with that x:Name, visible text or kind ("@N target": the N-th match; top-most layer first); false when nothing matches.
		public static bool Tap(string target)
		{
			var hit = Pick(Nodes(false).Where(n => n.Tap != null), target, n => n.Text);
			if (hit == null) return false;
			hit.Tap();
			return true;
		}

		// The shown element with that x:Name, visible text or kind ("@N target": the N-th) among those that can (top-most layer); null when none.
		public static Element Find(string target, Func<Element, bool> can) =>
			Pick(Nodes(false).Where(n => n.Target is Element e && can(e)), target, n => n.Text)?.Target as Element;

		// Matches in outline order: by x:Name, else by text (as shown, then ignoring case), else by kind as the outline prints it.
		static Node Pick(IEnumerable<Node> nodes, string target, Func<Node, string> textOf)
		{
			int nth = 1;
			var at = System.Text.RegularExpressions.Regex.Match(target, @"^@(\d+)\s+(.+)$");
			if (at.Success) { nth = int.Parse(at.Groups[1].Value); target = at.Groups[2].Value; }
			var list = nodes.ToList();
			var ways = new Func<Node, bool>[]
			{
				n => n.Name == target,
				n => textOf(n) == target || Show(textOf(n)) == target,
				n => string.Equals(textOf(n)?.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase),
				n => n.Target?.GetType().Name == target,
			};
			foreach (var way in ways)
			{
				var hits = list.Where(way).ToList();
				if (hits.Count > 0) return hits.ElementAtOrDefault(nth - 1);
			}
			return null;
		}

		// Scrolls the list with that x:Name or kind ("@N target": the N-th) to its end, raising what reaching the end raises
		// (Scrolled, and RemainingItemsThresholdReached when it has a threshold); false when there is none.
		public static bool Scroll(string target)
		{
			if (!(Find(target, e => e is ItemsView) is ItemsView list)) return false;
			int last = list.RealizedItems().Count - 1;
			// Only LastVisibleItemIndex is filled in here. The offsets, deltas and first and
			// center indexes stay zero, unlike a real scroll, which reports them all.
			list.SendScrolled(new ItemsViewScrolledEventArgs { LastVisibleItemIndex = last });
			// This is raised on every call while a threshold is set, because the scroll always
			// lands on the last row.
			if (list.RemainingItemsThreshold >= 0) list.SendRemainingItemsThresholdReached();
			return true;
		}

		// Types text into the Entry/Editor/SearchBar with that x:Name, placeholder or kind (a Picker: x:Name or title; "@N target": the N-th), or into a shown prompt (a final "\n" presses the keyboard's enter); on a Picker chooses the item with that text, on a DatePicker/TimePicker sets the value.
		public static bool Type(string name, string text)
		{
			// a pending prompt takes the typing
			Dialog prompt;
			lock (Dialog.Pending) prompt = Dialog.Pending.LastOrDefault();
			if (prompt != null) { if (prompt.Kind != DialogKind.Prompt) return false; prompt.Input = text; return true; }
			var hit = Pick(Nodes(false).Where(n => n.Target is View && Typable(n.Target)), name, n => (n.Target as InputView)?.Placeholder ?? (n.Target as Picker)?.Title);
			if (hit == null) return false;
			switch (hit.Target)
			{
				case InputView iv:
					bool enter = text.EndsWith("\n");
					iv.Focus(); iv.Text = enter ? text.TrimEnd('\n') : text;
					if (enter && iv is Entry en) en.SendCompleted();
					if (enter && iv is SearchBar sb) sb.OnSearchButtonPressed();
					iv.Unfocus(); break;
				case Picker p:
					int idx = p.ItemsSource != null ? p.ItemsSource.Cast<object>().Select(p.Display).ToList().IndexOf(text) : p.Items.IndexOf(text);
					if (idx < 0 && !int.TryParse(text, out idx)) return false;
					p.SelectedIndex = idx; break;
				case DatePicker d: d.Date = DateTime.Parse(text, CultureInfo.InvariantCulture); break;
				case TimePicker t: t.Time = TimeSpan.Parse(text, CultureInfo.InvariantCulture); break;
			}
			return true;
		}
		static bool Typable(object o) => o is InputView || o is Picker || o is DatePicker || o is TimePicker;

		// Back button: the top modal page or the main page handles it (pops a navigation level); false when nothing was left to go back to.
		public static bool Back()
		{
			var app = Application.Current;
			if (app == null) return false;
			if (app.Modal.Pages.Count > 0)
			{
				var top = app.Modal.Pages[app.Modal.Pages.Count - 1];
				if (!top.SendBackButtonPressed()) app.Modal.PopAsync();
				return true;
			}
			return app.MainPage != null && app.MainPage.SendBackButtonPressed();
		}

		// Runs queued main-thread work (posts, timers, await continuations) until quiet or max elapsed; true when it got quiet.
		public static bool RunUntilIdle(TimeSpan max)
		{
			Attach();
			var start = DateTime.UtcNow;
			var end = start + max;
			var lastBusy = DateTime.UtcNow;
			while (true)
			{
				int ran = Dispatcher.RunPending();
				var now = DateTime.UtcNow;
				if (ran > 0) lastBusy = now;
				var quiet = now - lastBusy;
				// quiet: nothing queued, no new timer due within 2 s (for 5 s at most), and no async handler running (or 1.5 s without work, or 3 s in all)
				if (!Dispatcher.HasQueued && !(now - start < TimeSpan.FromSeconds(5) && Dispatcher.FreshTimerWithin(TimeSpan.FromSeconds(2)))
					&& (((Dispatcher.Outstanding == 0 || Dialog.Pending.Count > 0) && quiet >= TimeSpan.FromMilliseconds(60)) || quiet >= TimeSpan.FromMilliseconds(1500) || now - start >= TimeSpan.FromSeconds(3))) return true;
				if (now >= end) return false;
				var wait = TimeSpan.FromMilliseconds(20);
				var nt = Dispatcher.NextTimer;
				if (nt.HasValue && nt.Value < wait) wait = nt.Value < TimeSpan.Zero ? TimeSpan.Zero : nt.Value;
				Dispatcher.Wait(wait);
			}
		}

		// ---- building the outline
		static List<Node> Nodes(bool all)
		{
			var res = new List<Node>();
			var app = Application.Current;
			lock (Dialog.Pending)
			{
				var dialogs = Dialog.Pending.ToList();
				if (dialogs.Count > 0)
				{
					// a dialog is modal: only its buttons can be tapped
					var d = dialogs[dialogs.Count - 1];
					if (!all) return DialogNodes(d);
				}
			}
			if (app == null) { res.Add(new Node { Line = "(no application)" }); return res; }
			var chain = app.ShownChain();
			var page = chain.Count > 0 ? chain[chain.Count - 1] : null;
			var overlays = OverlayProviders.SelectMany(p => p() ?? Enumerable.Empty<Page>()).ToList();
			var layers = new List<List<Node>>();
			var main = new List<Node>();
			foreach (var p in chain.Where(x => x is Shell || x is NavigationPage)) Chrome(p, main);
			// flyout items not shown (flyout closed) stay tappable, after what the page shows
			var hidden = main.Where(n => n.Line == null).ToList();
			main.RemoveAll(n => n.Line == null);
			if (page != null) PageNodes(page, 0, main);
			// On a device, the items of a closed flyout cannot be touched. Here they stay at the
			// end of the list, so a tap by title still reaches them.
			main.AddRange(hidden);
			layers.Add(main);
			foreach (var o in overlays) { var l = new List<Node> { new Node { Line = "[popup " + o.GetType().Name + "]" } }; PageNodes(o, 1, l); layers.Add(l); }
			if (all) { foreach (var l in layers) res.AddRange(l); lock (Dialog.Pending) foreach (var d in Dialog.Pending) res.AddRange(DialogNodes(d)); }
			else res.AddRange(layers[layers.Count - 1]); // the top-most layer covers the ones below
			return res;
		}

		static List<Node> DialogNodes(Dialog d)
		{
			var l = new List<Node>();
			var kind = d.Kind == DialogKind.Alert ? "alert" : d.Kind == DialogKind.ActionSheet ? "action sheet" : "prompt";
			l.Add(new Node { Line = $"[{kind}] {d.Title}" + (string.IsNullOrEmpty(d.Message) ? "" : ": " + d.Message) });
			if (d.Kind == DialogKind.Prompt) l.Add(new Node { Depth = 1, Line = $"input \"{d.Input}\"" + (d.Placeholder != null ? $" placeholder \"{d.Placeholder}\"" : "") });
			foreach (var b in d.AllButtons().Where(b => b != null))
			{
				var btn = b;
				l.Add(new Node { Depth = 1, Line = "[" + b + "]", Text = b, Tap = () => d.Choose(btn), Target = d });
			}
			return l;
		}

		static void Chrome(Page p, List<Node> res)
		{
			if (p is Shell sh)
			{
				var line = new StringBuilder("[shell " + sh.GetType().Name + "]");
				if (sh.FlyoutBehavior != FlyoutBehavior.Disabled) res.Add(new Node { Line = "[☰ flyout]", Name = "flyout", Text = "☰", Tap = () => sh.FlyoutIsPresented = !sh.FlyoutIsPresented });
				var item = sh.CurrentItem;
				var top = sh.CurrentSection?.Top;
				var bb = top == null ? null : Shell.GetBackButtonBehavior(top);
				if (sh.CurrentSection?.Stack.Pages.Count > 0 || bb?.Command != null) res.Add(new Node { Line = "[← " + (bb?.TextOverride ?? "back") + "]", Name = "←", Text = "←", Tap = sh.NavBarBack });
				if (sh.FlyoutIsPresented)
				{
					res.Add(new Node { Line = "flyout:" });
					if (sh.FlyoutHeaderTemplate != null || sh.FlyoutHeader != null)
					{
						var hv = FlyoutHeaderView(sh);
						if (hv != null) ElementNodes(hv, 2, res);
					}
				}
				foreach (var it in sh.Items.Where(i => i.IsVisible && i.FlyoutItemIsVisible && sh.FlyoutBehavior != FlyoutBehavior.Disabled))
				{
					var x = it;
					Action tap = x is MenuShellItem m ? (Action)(() => { sh.FlyoutIsPresented = false; m.MenuItem.Activate(); }) : () => { sh.FlyoutIsPresented = false; sh.CurrentItem = x; };
					if (sh.FlyoutIsPresented) res.Add(new Node { Depth = 1, Line = (x == item ? "* " : "- ") + x.Title, Text = x.Title, Tap = tap, Target = x });
					else res.Add(new Node { Depth = 1, Text = x.Title, Tap = tap, Target = x, Line = null });
				}
				if (item != null && item.Items.Count(s => s.IsVisible) > 1 && Shell.GetTabBarIsVisible(sh.CurrentSection?.Top ?? (BindableObject)sh))
				{
					res.Add(new Node { Line = "tabs: " + string.Join(" | ", item.Items.Where(s => s.IsVisible).Select(s => (s == item.CurrentItem ? "*" : "") + s.Title)) });
					foreach (var s in item.Items.Where(s => s.IsVisible)) { var sec = s; res.Add(new Node { Text = s.Title, Tap = () => item.CurrentItem = sec, Target = s }); }
				}
				res.RemoveAll(n => n.Line == null && n.Tap == null);
			}
			else if (p is NavigationPage np && np.Stack.Pages.Count > 0 && NavigationPage.GetHasBackButton(np.CurrentPage))
				res.Add(new Node { Line = "[← back]", Name = "←", Text = "←", Tap = () => np.PopAsync() });
		}

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Shell, View> headers = new System.Runtime.CompilerServices.ConditionalWeakTable<Shell, View>();
		static View FlyoutHeaderView(Shell sh)
		{
			if (headers.TryGetValue(sh, out var v)) return v;
			v = sh.FlyoutHeader as View ?? sh.FlyoutHeaderTemplate?.CreateContent() as View;
			if (v == null) return null;
			sh.AddLogical(v);
			headers.Add(sh, v);
			return v;
		}

		static void PageNodes(Page page, int depth, List<Node> res)
		{
			var title = page.Title ?? (page.Parent as ShellContent)?.Title;
			res.Add(new Node { Depth = depth, Line = $"== {page.GetType().Name}{(string.IsNullOrEmpty(title) ? "" : ": " + title)}{(page.IsBusy ? " (busy)" : "")} ==", Target = page });
			foreach (var t in page.ToolbarItems.Where(t => !(t.GetType().GetProperty("IsVisible")?.GetValue(t) is bool b) || b))
			{
				var ti = t;
				var label = t.Text ?? Show(t.IconImageSource?.ToString());
				res.Add(new Node { Depth = depth + 1, Line = "[toolbar " + label + "]" + Named(t), Name = NameOf(t), Text = label, Tap = ti.Activate, Target = t });
			}
			if (page is ContentPage cp && cp.Content != null) ElementNodes(cp.Content, depth + 1, res);
			else foreach (var c in page.LogicalChildren.OfType<View>()) ElementNodes(c, depth + 1, res);
		}

		static string NameOf(Element e)
		{
			if (e.StyleId != null) return e.StyleId;
			return null;
		}
		static string Named(Element e) => NameOf(e) is string n ? " #" + n : "";
		static string Q(string s) => s == null ? "" : " \"" + Show(s).Replace("\n", "\\n") + "\"";
		// icon-font glyphs (private use area) are shown as \uXXXX
		static string Show(string s) => s == null ? null : string.Concat(s.Select(c => c >= '\uE000' && c <= '\uF8FF' ? "\\u" + ((int)c).ToString("X4") : c.ToString()));

		static readonly HashSet<Type> plain = new HashSet<Type> { typeof(Grid), typeof(StackLayout), typeof(ContentView), typeof(Frame), typeof(ScrollView), typeof(AbsoluteLayout), typeof(RelativeLayout), typeof(FlexLayout), typeof(RefreshView), typeof(SwipeView), typeof(BoxView) };

		static void ElementNodes(Element e, int depth, List<Node> res)
		{
			if (e is VisualElement ve && !ve.IsVisible) return;
			var name = NameOf(e);
			var taps = TapsOf(e);
			string desc = Describe(e, out var text);
			// an unnamed check box / switch answers to the text of the label beside it
			if ((e is CheckBox || e is Switch) && text == null && e.Parent is Layout<View> pl) text = pl.Children.OfType<Label>().Select(l => l.ShownText).FirstOrDefault(t => !string.IsNullOrEmpty(t));
			bool show = !(plain.Contains(e.GetType()) && name == null && taps == null && desc == null) && !(e is Label && string.IsNullOrEmpty(text) && name == null && taps == null);
			int d = depth;
			if (show)
			{
				var line = e.GetType().Name + Named(e) + (desc ?? "") + (e is VisualElement v && (!v.IsEnabled || (e is Button bt && !bt.CanRun)) ? " (disabled)" : "");
				res.Add(new Node { Depth = depth, Line = line, Name = name, Text = text, Target = e, Tap = taps });
				d++;
			}
			if (e is Label lbl && lbl.FormattedText != null)
				foreach (var sp in lbl.FormattedText.Spans.Where(s => s.GestureRecognizers.Count > 0))
				{ var span = sp; res.Add(new Node { Depth = d, Line = "Span" + Q(sp.Text) + " (tappable)", Text = sp.Text, Tap = () => Fire(span.GestureRecognizers, lbl), Target = sp }); }
			if (e is ItemsView iv) { ItemsNodes(iv, d, res); return; }
			if (e is SwipeView sw)
			{
				foreach (var items in new[] { sw.LeftItems, sw.RightItems, sw.TopItems, sw.BottomItems })
					foreach (var si in items)
					{
						if (si is SwipeItemView siv && siv.IsVisible)
						{
							var st = siv.Descendants().OfType<Label>().Select(l => l.ShownText).FirstOrDefault(t => !string.IsNullOrEmpty(t));
							res.Add(new Node { Depth = d, Line = "[swipe" + Q(st) + "]" + Named(siv), Name = NameOf(siv), Text = st, Tap = siv.OnInvoked, Target = siv });
						}
					}
				if (sw.Content != null) ElementNodes(sw.Content, d, res);
				return;
			}
			foreach (var c in Children(e)) ElementNodes(c, d, res);
		}

		static IEnumerable<Element> Children(Element e)
		{
			switch (e)
			{
				case ContentView cv: return cv.Content == null ? new Element[0] : new Element[] { cv.Content };
				case ScrollView sv: return sv.Content == null ? new Element[0] : new Element[] { sv.Content };
				case Layout<View> l: return l.Children;
				default: return e.LogicalChildren.OfType<View>().ToList();
			}
		}

		static void ItemsNodes(ItemsView iv, int d, List<Node> res)
		{
			object header = (iv as StructuredItemsView)?.Header;
			object footer = (iv as StructuredItemsView)?.Footer;
			if (header is View hv) ElementNodes(hv, d, res); else if (header != null) res.Add(new Node { Depth = d, Line = "header" + Q(header.ToString()) });
			var rows = iv.RealizedItems();
			if (rows.Count == 0)
			{
				var ev = iv.EmptyView;
				if (ev is View evv) ElementNodes(evv, d, res);
				else if (ev != null) res.Add(new Node { Depth = d, Line = "(empty)" + Q(ev.ToString()), Text = ev.ToString() });
				else res.Add(new Node { Depth = d, Line = "(no rows)" });
			}
			foreach (var r in rows)
			{
				if (r.View == null) continue;
				var row = r;
				Action select = null;
				if (iv is SelectableItemsView sel && sel.SelectionMode != SelectionMode.None) select = () => sel.SelectItem(row.Item);
				bool selected = iv is SelectableItemsView s2 && (Equals(s2.SelectedItem, r.Item) || (s2.SelectionMode == SelectionMode.Multiple && s2.SelectedItems.Contains(r.Item)));
				int before = res.Count;
				res.Add(new Node { Depth = d, Line = (r.IsHeader ? "# " : selected ? "* " : "- ") + "row", Target = r.View, Tap = select });
				ElementNodes(r.View, d + 1, res);
				// a tap on anything in the row without its own action selects the row
				if (select != null) for (int i = before + 1; i < res.Count; i++) if (res[i].Tap == null) res[i].Tap = select;
			}
			if (footer is View fv) ElementNodes(fv, d, res); else if (footer != null) res.Add(new Node { Depth = d, Line = "footer" + Q(footer.ToString()) });
		}

		// A tap on a picker shows its items as a dialog; the tapped item is selected.
		static async void OpenPicker(Picker p)
		{
			if (!p.IsEnabled) return;
			var names = p.ItemsSource != null ? p.ItemsSource.Cast<object>().Select(p.Display).ToList() : p.Items.ToList();
			var chosen = await Dialog.Show(DialogKind.ActionSheet, p.Title, null, null, "Cancel", null, names.ToArray());
			int i = names.IndexOf(chosen);
			if (i >= 0) p.SelectedIndex = i;
		}

		static void Fire(IEnumerable<IGestureRecognizer> gs, View sender)
		{
			foreach (var g in gs.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(sender);
		}

		// What a tap on the element does: its own action, else the nearest tappable ancestor's.
		static Action TapsOf(Element e)
		{
			// what an input-transparent layout holds lets touches through too (unless it doesn't cascade)
			for (var a = e.Parent; a != null && !(a is Page); a = a.Parent) if (a is Layout l && l.InputTransparent && l.CascadeInputTransparent) e = a;
			for (var x = e; x != null && !(x is Page); x = x.Parent)
			{
				// an input-transparent view passes the tap to what lies under it (an earlier view in the same cell, or its content)
				if (x is View tv && tv.InputTransparent && x.Parent is Layout<View> under)
				{
					var below = under.Children.Take(under.Children.IndexOf(tv)).Reverse().Where(c => c.IsVisible && Grid.GetRow(c) == Grid.GetRow(tv) && Grid.GetColumn(c) == Grid.GetColumn(tv)).Select(TapUnder).FirstOrDefault(t => t != null);
					if (below != null) return below;
					continue;
				}
				var own = OwnTap(x);
				if (own != null) return own;
				// a label beside the only check box / switch of its layout toggles it
				if (x.Parent is Layout<View> pl && pl.Children.Count <= 3 && pl.Children.Count(c => c is CheckBox || c is Switch) == 1 && !(x is CheckBox || x is Switch))
					return OwnTap(pl.Children.First(c => c is CheckBox || c is Switch));
				if (x is VisualElement v && !v.IsEnabled) return null;
				if (x.Parent is ItemsView) return null;
			}
			return null;
		}

		static Action TapUnder(Element x) => x is VisualElement v && (!v.IsVisible || !v.IsEnabled) ? null : OwnTap(x) ?? Children(x).Select(TapUnder).FirstOrDefault(t => t != null);

		static Action OwnTap(Element x)
		{
			switch (x)
			{
				case Button b: return b.SendClicked;
				case ImageButton ib: return ib.SendClicked;
				case CheckBox cb: return () => { if (cb.IsEnabled) cb.IsChecked = !cb.IsChecked; };
				case Switch sw: return () => { if (sw.IsEnabled) sw.IsToggled = !sw.IsToggled; };
				// A tap starts the refresh here, while on a device a RefreshView starts it only on
				// a pull-down gesture.
				case RefreshView rv: return () => { if (rv.IsEnabled) rv.IsRefreshing = true; };
				case InputView iv: return () => iv.Focus();
				case Picker pk: return () => OpenPicker(pk);
			}
			if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) return () => { if (v.IsEnabled) Fire(v.GestureRecognizers, v); };
			return null;
		}

		static string Describe(Element e, out string text)
		{
			text = null;
			switch (e)
			{
				case Label l: text = l.ShownText; return Q(text);
				case Button b: text = b.Text; return Q(text);
				case ImageButton ib: text = Show(ib.Source?.ToString()); return text == null ? null : " " + text;
				// A password is shown as one '*' per character, so the outline gives its length
				// but never its text.
				case Entry en: text = en.Text; return " text" + Q(en.IsPassword && en.Text != null ? new string('*', en.Text.Length) : en.Text ?? "") + (en.Placeholder != null ? " placeholder" + Q(en.Placeholder) : "");
				case InputView iv: text = iv.Text; return " text" + Q(iv.Text ?? "") + (iv.Placeholder != null ? " placeholder" + Q(iv.Placeholder) : "");
				case Switch sw: return sw.IsToggled ? " on" : " off";
				case CheckBox cb: return cb.IsChecked ? " [x]" : " [ ]";
				case Picker p: text = p.Title; return (p.Title != null ? Q(p.Title) : "") + " selected" + Q(p.SelectedItem == null ? "" : p.Display(p.SelectedItem)) + " of " + (p.ItemsSource?.Count ?? p.Items.Count);
				// The date follows the current culture, unlike the invariant-culture progress, so
				// the same date prints differently under another culture.
				case DatePicker dp: return " " + dp.Date.ToString(dp.Format ?? "d", CultureInfo.CurrentCulture);
				case TimePicker tp: return " " + tp.Time;
				case ProgressBar pb: return " " + pb.Progress.ToString("P0", CultureInfo.InvariantCulture);
				case ActivityIndicator ai: return ai.IsRunning ? " (running)" : " (idle)";
				case Image im: text = Show(im.Source?.ToString()); return text == null ? null : " " + text;
				case WebView wv: return " " + wv.Source;
				case RefreshView rv: return rv.IsRefreshing ? " (refreshing)" : null;
				case Maps.Map m: return " pins: " + string.Join(", ", m.Pins.Select(p => p.Label + " @" + p.Position + (m.Markers.TryGetValue(p, out var own) ? " " + own : "")));
			}
			return Describers.Select(d => d(e)).FirstOrDefault(t => t != null);
		}
	}
}
