// Stand-in for Xamarin.Forms Shell: items, sections, contents, routes, GoToAsync with query parameters, flyout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
	public static class Routing
	{
		static readonly Dictionary<string, Func<Element>> routes = new Dictionary<string, Func<Element>>();
		static readonly Dictionary<string, Type> routeTypes = new Dictionary<string, Type>();
		static int implicitCount;
		public static readonly BindableProperty RouteProperty = BindableProperty.CreateAttached("Route", typeof(string), typeof(Routing), null);
		public static void RegisterRoute(string route, Type type)
		{
			if (string.IsNullOrWhiteSpace(route)) throw new ArgumentNullException(nameof(route));
			if (routeTypes.TryGetValue(route, out var had) && had != type) throw new ArgumentException($"Duplicated Route: \"{route}\"");
			routeTypes[route] = type;
			routes[route] = () => (Element)Activator.CreateInstance(type);
		}
		/// <summary>
		/// This overload stores the factory without checking the route, so an empty or whitespace
		/// route is accepted here. Xamarin.Forms validates the route for this overload the same way
		/// as for the Type overload, and throws on an empty one.
		/// </summary>
		public static void RegisterRoute(string route, RouteFactory factory) => routes[route] = factory.GetOrCreate;
		public static void UnRegisterRoute(string route) { routes.Remove(route); routeTypes.Remove(route); }
		public static string GetRoute(BindableObject obj) => (string)obj.GetValue(RouteProperty);
		public static void SetRoute(Element obj, string value) => obj.SetValue(RouteProperty, value);
		public static string FormatRoute(string route) => route;
		internal static bool IsRegistered(string route) => routes.ContainsKey(route);
		internal static Element Create(string route) => routes.TryGetValue(route, out var f) ? f() : null;
		internal static string Implicit(string kind) => "D_FAULT_" + kind + (++implicitCount);
	}
	public abstract class RouteFactory { public abstract Element GetOrCreate(); }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class QueryPropertyAttribute : Attribute
	{
		public QueryPropertyAttribute(string name, string queryId) { Name = name; QueryId = queryId; }
		public string Name { get; }
		public string QueryId { get; }
	}
	public interface IQueryAttributable { void ApplyQueryAttributes(IDictionary<string, string> query); }

	public class ShellNavigationState
	{
		public ShellNavigationState() { }
		public ShellNavigationState(string location) { Location = new Uri(location, UriKind.RelativeOrAbsolute); }
		public ShellNavigationState(Uri location) { Location = location; }
		public Uri Location { get; set; }
		public static implicit operator ShellNavigationState(Uri uri) => new ShellNavigationState(uri);
		public static implicit operator ShellNavigationState(string value) => new ShellNavigationState(value);
		public override string ToString() => Location?.OriginalString;
	}
	public class ShellNavigatingEventArgs : EventArgs
	{
		public ShellNavigatingEventArgs(ShellNavigationState current, ShellNavigationState target, ShellNavigationSource source, bool canCancel) { Current = current; Target = target; Source = source; CanCancel = canCancel; }
		public ShellNavigationState Current { get; }
		public ShellNavigationState Target { get; }
		public ShellNavigationSource Source { get; }
		public bool CanCancel { get; }
		public bool Cancelled { get; private set; }
		public bool Cancel() { if (!CanCancel) return false; Cancelled = true; return true; }
	}
	public class ShellNavigatedEventArgs : EventArgs
	{
		public ShellNavigatedEventArgs(ShellNavigationState previous, ShellNavigationState current, ShellNavigationSource source) { Previous = previous; Current = current; Source = source; }
		public ShellNavigationState Previous { get; }
		public ShellNavigationState Current { get; }
		public ShellNavigationSource Source { get; }
	}

	public class BackButtonBehavior : BindableObject
	{
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(BackButtonBehavior), null);
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(BackButtonBehavior), null);
		public static readonly BindableProperty IconOverrideProperty = BindableProperty.Create(nameof(IconOverride), typeof(ImageSource), typeof(BackButtonBehavior), null);
		public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(BackButtonBehavior), true);
		public static readonly BindableProperty TextOverrideProperty = BindableProperty.Create(nameof(TextOverride), typeof(string), typeof(BackButtonBehavior), null);
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public ImageSource IconOverride { get => (ImageSource)GetValue(IconOverrideProperty); set => SetValue(IconOverrideProperty, value); }
		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public string TextOverride { get => (string)GetValue(TextOverrideProperty); set => SetValue(TextOverrideProperty, value); }
	}

	public class BaseShellItem : NavigableElement
	{
		public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(BaseShellItem), null);
		public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(ImageSource), typeof(BaseShellItem), null);
		public static readonly BindableProperty FlyoutIconProperty = BindableProperty.Create(nameof(FlyoutIcon), typeof(ImageSource), typeof(BaseShellItem), null);
		public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(BaseShellItem), true);
		public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(BaseShellItem), true);
		public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(BaseShellItem), false);
		public static readonly BindableProperty FlyoutItemIsVisibleProperty = BindableProperty.Create("FlyoutItemIsVisible", typeof(bool), typeof(BaseShellItem), true);
		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public ImageSource Icon { get => (ImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
		public ImageSource FlyoutIcon { get => (ImageSource)GetValue(FlyoutIconProperty) ?? Icon; set => SetValue(FlyoutIconProperty, value); }
		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
		public bool IsChecked => (bool)GetValue(IsCheckedProperty);
		public bool FlyoutItemIsVisible { get => (bool)GetValue(FlyoutItemIsVisibleProperty); set => SetValue(FlyoutItemIsVisibleProperty, value); }
		string implicitRoute;
		public string Route { get => Routing.GetRoute(this) ?? (implicitRoute ?? (implicitRoute = Routing.Implicit(GetType().Name))); set => Routing.SetRoute(this, value); }
		internal bool HasOwnRoute => Routing.GetRoute(this) is string r && !r.StartsWith("D_FAULT_");
		public event EventHandler Appearing;
		public event EventHandler Disappearing;
		protected virtual void OnAppearing() => Appearing?.Invoke(this, EventArgs.Empty);
		protected virtual void OnDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);
	}

	public class ShellGroupItem : BaseShellItem
	{
		/// <summary>
		/// This is a plain property with no BindableProperty behind it, so it cannot be bound,
		/// styled or set through SetValue. In Xamarin.Forms it is backed by
		/// FlyoutDisplayOptionsProperty.
		/// </summary>
		public FlyoutDisplayOptions FlyoutDisplayOptions { get; set; }
	}

	[ContentProperty("Items")]
	public class ShellItem : ShellGroupItem
	{
		public static readonly BindableProperty CurrentItemProperty = BindableProperty.Create(nameof(CurrentItem), typeof(ShellSection), typeof(ShellItem), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => Application.Current?.UpdateShown());
		public ShellItem()
		{
			var items = new ElementCollection<ShellSection>(this);
			items.CollectionChanged += (s, e) => { if (CurrentItem == null && items.Count > 0) CurrentItem = items[0]; };
			Items = items;
		}
		public IList<ShellSection> Items { get; }
		public ShellSection CurrentItem { get => (ShellSection)GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
		public static implicit operator ShellItem(ShellSection shellSection) { var i = new ShellItem { Route = Routing.Implicit("ShellItem") }; i.Items.Add(shellSection); i.SetBinding(TitleProperty, new Binding(nameof(Title), BindingMode.OneWay, source: shellSection)); return i; }
		public static implicit operator ShellItem(ShellContent shellContent) => (ShellSection)shellContent;
		public static implicit operator ShellItem(TemplatedPage page) => (ShellSection)(ShellContent)page;
		public static implicit operator ShellItem(MenuItem menuItem) => new MenuShellItem(menuItem);
	}
	public class FlyoutItem : ShellItem { }
	public class TabBar : ShellItem { }
	public class MenuShellItem : ShellItem
	{
		internal MenuShellItem(MenuItem menuItem) { MenuItem = menuItem; AddLogical(menuItem); SetBinding(TitleProperty, new Binding(nameof(MenuItem.Text), BindingMode.OneWay, source: menuItem)); }
		public MenuItem MenuItem { get; }
	}

	[ContentProperty("Items")]
	public class ShellSection : ShellGroupItem
	{
		public static readonly BindableProperty CurrentItemProperty = BindableProperty.Create(nameof(CurrentItem), typeof(ShellContent), typeof(ShellSection), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => Application.Current?.UpdateShown());
		internal readonly PageStack Stack;
		public ShellSection()
		{
			var items = new ElementCollection<ShellContent>(this);
			items.CollectionChanged += (s, e) => { if (CurrentItem == null && items.Count > 0) CurrentItem = items[0]; };
			Items = items;
			Stack = new PageStack(this) { Root = () => CurrentItem?.Page };
			Navigation = Stack;
		}
		public IList<ShellContent> Items { get; }
		public ShellContent CurrentItem { get => (ShellContent)GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
		public IReadOnlyList<Page> Stack2 => Stack.NavigationStack;
		internal Page Top => Stack.Pages.Count > 0 ? Stack.Pages[Stack.Pages.Count - 1] : CurrentItem?.Page;
		protected virtual Task OnPushAsync(Page page, bool animated) => Stack.PushAsync(page, animated);
		protected virtual Task<Page> OnPopAsync(bool animated) => Stack.PopAsync(animated);
		public static implicit operator ShellSection(ShellContent shellContent) { var s = new ShellSection { Route = Routing.Implicit("ShellSection") }; s.Items.Add(shellContent); s.SetBinding(TitleProperty, new Binding(nameof(Title), BindingMode.OneWay, source: shellContent)); return s; }
		public static implicit operator ShellSection(TemplatedPage page) => (ShellContent)page;
	}
	public class Tab : ShellSection { }

	[ContentProperty("Content")]
	public class ShellContent : BaseShellItem
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(object), typeof(ShellContent), null, propertyChanged: (b, o, n) => { var c = (ShellContent)b; c.RemoveLogical(o as Element); c.AddLogical(n as Element); });
		public static readonly BindableProperty ContentTemplateProperty = BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(ShellContent), null);
		public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		public DataTemplate ContentTemplate { get => (DataTemplate)GetValue(ContentTemplateProperty); set => SetValue(ContentTemplateProperty, value); }
		public IList<MenuItem> MenuItems { get; } = new List<MenuItem>();
		// The page, made from ContentTemplate the first time it is needed.
		internal Page Page
		{
			get
			{
				if (Content is Page p) return p;
				if (ContentTemplate == null) return null;
				var made = ContentTemplate.CreateContent() as Page;
				if (made != null) Content = made;
				return made;
			}
		}
		public static implicit operator ShellContent(TemplatedPage page) { var c = new ShellContent { Route = Routing.Implicit("ShellContent"), Content = page }; c.SetBinding(TitleProperty, new Binding(nameof(Page.Title), BindingMode.OneWay, source: page)); return c; }
	}

	[ContentProperty("Items")]
	public class Shell : Page
	{
		static BindableProperty A<T>(string name, object def = null) => BindableProperty.CreateAttached(name, typeof(T), typeof(Shell), def);
		public static readonly BindableProperty BackButtonBehaviorProperty = A<BackButtonBehavior>("BackButtonBehavior");
		public static readonly BindableProperty PresentationModeProperty = A<PresentationMode>("PresentationMode", PresentationMode.Animated);
		public static readonly BindableProperty FlyoutBehaviorProperty = A<FlyoutBehavior>("FlyoutBehavior", FlyoutBehavior.Flyout);
		public static readonly BindableProperty NavBarIsVisibleProperty = A<bool>("NavBarIsVisible", true);
		public static readonly BindableProperty NavBarHasShadowProperty = A<bool>("NavBarHasShadow", true);
		public static readonly BindableProperty SearchHandlerProperty = A<object>("SearchHandler");
		public static readonly BindableProperty TabBarIsVisibleProperty = A<bool>("TabBarIsVisible", true);
		public static readonly BindableProperty TitleViewProperty = A<View>("TitleView");
		public static readonly BindableProperty MenuItemTemplateProperty = A<DataTemplate>("MenuItemTemplate");
		public static readonly BindableProperty ItemTemplateProperty = A<DataTemplate>("ItemTemplate");
		public static readonly BindableProperty BackgroundColorProperty = A<Color>("BackgroundColor", Color.Default);
		public static readonly BindableProperty DisabledColorProperty = A<Color>("DisabledColor", Color.Default);
		public static readonly BindableProperty ForegroundColorProperty = A<Color>("ForegroundColor", Color.Default);
		public static readonly BindableProperty TabBarBackgroundColorProperty = A<Color>("TabBarBackgroundColor", Color.Default);
		public static readonly BindableProperty TabBarDisabledColorProperty = A<Color>("TabBarDisabledColor", Color.Default);
		public static readonly BindableProperty TabBarForegroundColorProperty = A<Color>("TabBarForegroundColor", Color.Default);
		public static readonly BindableProperty TabBarTitleColorProperty = A<Color>("TabBarTitleColor", Color.Default);
		public static readonly BindableProperty TabBarUnselectedColorProperty = A<Color>("TabBarUnselectedColor", Color.Default);
		public static readonly BindableProperty TitleColorProperty = A<Color>("TitleColor", Color.Default);
		public static readonly BindableProperty UnselectedColorProperty = A<Color>("UnselectedColor", Color.Default);
		public static readonly BindableProperty FlyoutBackdropProperty = A<Brush>("FlyoutBackdrop");
		public static readonly BindableProperty CurrentItemProperty = BindableProperty.Create(nameof(CurrentItem), typeof(ShellItem), typeof(Shell), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => Application.Current?.UpdateShown());
		public static readonly BindableProperty FlyoutIsPresentedProperty = BindableProperty.Create(nameof(FlyoutIsPresented), typeof(bool), typeof(Shell), false, BindingMode.TwoWay);
		public static readonly BindableProperty FlyoutHeaderProperty = BindableProperty.Create(nameof(FlyoutHeader), typeof(object), typeof(Shell), null);
		public static readonly BindableProperty FlyoutHeaderTemplateProperty = BindableProperty.Create(nameof(FlyoutHeaderTemplate), typeof(DataTemplate), typeof(Shell), null);
		public static readonly BindableProperty FlyoutBackgroundColorProperty = BindableProperty.Create(nameof(FlyoutBackgroundColor), typeof(Color), typeof(Shell), Color.Default);
		public static readonly BindableProperty FlyoutBackgroundImageProperty = BindableProperty.Create(nameof(FlyoutBackgroundImage), typeof(ImageSource), typeof(Shell), null);
		public static readonly BindableProperty FlyoutHeaderBehaviorProperty = BindableProperty.Create(nameof(FlyoutHeaderBehavior), typeof(FlyoutHeaderBehavior), typeof(Shell), FlyoutHeaderBehavior.Default);
		public static readonly BindableProperty FlyoutIconProperty = BindableProperty.Create(nameof(FlyoutIcon), typeof(ImageSource), typeof(Shell), null);
		public static readonly BindableProperty FlyoutWidthProperty = BindableProperty.Create(nameof(FlyoutWidth), typeof(double), typeof(Shell), -1d);

		public static Shell Current => Application.Current?.MainPage as Shell;

		public Shell()
		{
			var items = new ElementCollection<ShellItem>(this);
			items.CollectionChanged += (s, e) => { if (CurrentItem == null) CurrentItem = items.FirstOrDefault(i => !(i is MenuShellItem)); };
			Items = items;
			Navigation = new ShellNavigation(this);
		}
		public IList<ShellItem> Items { get; }
		public ShellItem CurrentItem { get => (ShellItem)GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
		public bool FlyoutIsPresented { get => (bool)GetValue(FlyoutIsPresentedProperty); set => SetValue(FlyoutIsPresentedProperty, value); }
		public object FlyoutHeader { get => GetValue(FlyoutHeaderProperty); set => SetValue(FlyoutHeaderProperty, value); }
		public DataTemplate FlyoutHeaderTemplate { get => (DataTemplate)GetValue(FlyoutHeaderTemplateProperty); set => SetValue(FlyoutHeaderTemplateProperty, value); }
		public Color FlyoutBackgroundColor { get => (Color)GetValue(FlyoutBackgroundColorProperty); set => SetValue(FlyoutBackgroundColorProperty, value); }
		public ImageSource FlyoutBackgroundImage { get => (ImageSource)GetValue(FlyoutBackgroundImageProperty); set => SetValue(FlyoutBackgroundImageProperty, value); }
		public FlyoutHeaderBehavior FlyoutHeaderBehavior { get => (FlyoutHeaderBehavior)GetValue(FlyoutHeaderBehaviorProperty); set => SetValue(FlyoutHeaderBehaviorProperty, value); }
		public FlyoutBehavior FlyoutBehavior { get => (FlyoutBehavior)GetValue(FlyoutBehaviorProperty); set => SetValue(FlyoutBehaviorProperty, value); }
		public ImageSource FlyoutIcon { get => (ImageSource)GetValue(FlyoutIconProperty); set => SetValue(FlyoutIconProperty, value); }
		public double FlyoutWidth { get => (double)GetValue(FlyoutWidthProperty); set => SetValue(FlyoutWidthProperty, value); }
		public Brush FlyoutBackdrop { get => (Brush)GetValue(FlyoutBackdropProperty); set => SetValue(FlyoutBackdropProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public DataTemplate MenuItemTemplate { get => (DataTemplate)GetValue(MenuItemTemplateProperty); set => SetValue(MenuItemTemplateProperty, value); }
		public ShellNavigationState CurrentState => new ShellNavigationState(Location());
		public event EventHandler<ShellNavigatingEventArgs> Navigating;
		public event EventHandler<ShellNavigatedEventArgs> Navigated;
		protected virtual void OnNavigating(ShellNavigatingEventArgs args) { }
		protected virtual void OnNavigated(ShellNavigatedEventArgs args) { }

		internal ShellSection CurrentSection => CurrentItem?.CurrentItem;
		internal override Page ShownChild => CurrentSection?.Top;

		string Location()
		{
			var parts = new List<string>();
			var i = CurrentItem; var s = i?.CurrentItem; var c = s?.CurrentItem;
			if (i != null && i.HasOwnRoute) parts.Add(i.Route);
			if (s != null && s.HasOwnRoute) parts.Add(s.Route);
			if (c != null && c.HasOwnRoute) parts.Add(c.Route);
			if (parts.Count == 0 && c != null) parts.Add(c.Route);
			if (s != null) foreach (var p in s.Stack.Pages) parts.Add(Routing.GetRoute(p) ?? p.GetType().Name);
			return "//" + string.Join("/", parts);
		}

		public Task GoToAsync(ShellNavigationState state) => GoToAsync(state, true);
		/// <summary>
		/// The animate argument is ignored in this stub: every push and pop below passes false.
		/// Xamarin.Forms animates the navigation when animate is true.
		/// </summary>
		public async Task GoToAsync(ShellNavigationState state, bool animate)
		{
			var target = state?.Location?.OriginalString ?? throw new ArgumentNullException(nameof(state));
			var before = CurrentState;
			// Navigating is always raised with ShellNavigationSource.Unknown, before the target
			// has been parsed. Xamarin.Forms reports the kind of navigation it is about to
			// perform.
			var nav = new ShellNavigatingEventArgs(before, state, ShellNavigationSource.Unknown, true);
			OnNavigating(nav);
			Navigating?.Invoke(this, nav);
			if (nav.Cancelled) return;
			string query = null;
			int q = target.IndexOf('?');
			if (q >= 0) { query = target.Substring(q + 1); target = target.Substring(0, q); }
			var args = ParseQuery(query);
			Page last = null;
			ShellNavigationSource src;
			var app = Application.Current;
			if (app != null) app.SuspendShown++;
			try {
			if (target.StartsWith("//"))
			{
				var segs = target.TrimStart('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				int used = SelectByRoute(segs);
				if (used == 0 && segs.Count > 0) throw new ArgumentException($"unable to figure out route for: {state}", nameof(state));
				var sec = CurrentSection;
				if (sec != null) await sec.Stack.PopToRootAsync(false);
				last = sec?.Top;
				foreach (var r in segs.Skip(used)) last = await PushRoute(r, state);
				// Absolute routes always report ShellItemChanged here, even when only the section
				// or content changed or pages were pushed. Xamarin.Forms can also report
				// ShellSectionChanged, ShellContentChanged or Push for such navigations.
				src = ShellNavigationSource.ShellItemChanged;
			}
			else
			{
				var segs = target.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				var sec = CurrentSection ?? throw new InvalidOperationException("Shell has no current section");
				src = ShellNavigationSource.Push;
				foreach (var r in segs)
				{
					if (r == "..") { await sec.Stack.PopAsync(false); src = ShellNavigationSource.Pop; continue; }
					if (r == ".") continue;
					if (!Routing.IsRegistered(r) && SelectByRoute(new List<string> { r }) == 1) { await sec.Stack.PopToRootAsync(false); sec = CurrentSection; continue; }
					last = await PushRoute(r, state);
				}
				last = last ?? sec.Top;
			}
			if (args.Count > 0 && last != null) ApplyQuery(last, args);
			} finally { if (app != null) app.SuspendShown--; }
			Application.Current?.UpdateShown();
			var done = new ShellNavigatedEventArgs(before, CurrentState, src);
			OnNavigated(done);
			Navigated?.Invoke(this, done);
		}

		async Task<Page> PushRoute(string route, ShellNavigationState state)
		{
			var el = Routing.Create(route) ?? throw new ArgumentException($"unable to figure out route for: {state}", nameof(state));
			var page = el as Page ?? (el as ShellContent)?.Page ?? throw new ArgumentException($"route {route} is not a page");
			Routing.SetRoute(page, route);
			await CurrentSection.Stack.PushAsync(page, false);
			return page;
		}

		// Selects the item/section/content matching the leading route segments; returns how many it used.
		int SelectByRoute(List<string> segs)
		{
			if (segs.Count == 0) return 0;
			int best = 0; ShellItem bi = null; ShellSection bs = null; ShellContent bc = null;
			foreach (var item in Items)
				foreach (var sec in item.Items)
					foreach (var c in sec.Items)
					{
						int i = 0;
						foreach (var el in new BaseShellItem[] { item, sec, c }) if (i < segs.Count && el.Route == segs[i]) i++;
						if (i > best) { best = i; bi = item; bs = sec; bc = c; }
					}
			if (best > 0) { bs.CurrentItem = bc; bi.CurrentItem = bs; CurrentItem = bi; }
			return best;
		}

		static int Depth(Type t) { int d = 0; for (; t != null; t = t.BaseType) d++; return d; }
		static Dictionary<string, string> ParseQuery(string query)
		{
			var d = new Dictionary<string, string>();
			if (string.IsNullOrEmpty(query)) return d;
			foreach (var kv in query.Split('&'))
			{
				var p = kv.Split(new[] { '=' }, 2);
				d[p[0]] = p.Length > 1 ? p[1] : "";
			}
			return d;
		}
		internal static void ApplyQuery(object target, Dictionary<string, string> args)
		{
			foreach (var a in target.GetType().GetCustomAttributes<QueryPropertyAttribute>(true))
				if (args.TryGetValue(a.QueryId, out var v))
				{
					var prop = target.GetType().GetProperties().Where(p => p.Name == a.Name).OrderByDescending(p => Depth(p.DeclaringType)).FirstOrDefault();
					if (prop != null && prop.CanWrite) prop.SetValue(target, TypeConversion.ConvertTo(Uri.UnescapeDataString(v), prop.PropertyType));
				}
			if (target is IQueryAttributable qa) qa.ApplyQueryAttributes(args.ToDictionary(k => k.Key, k => Uri.UnescapeDataString(k.Value)));
			if (target is BindableObject b && b.BindingContext is IQueryAttributable vq && !ReferenceEquals(vq, target)) vq.ApplyQueryAttributes(args.ToDictionary(k => k.Key, k => Uri.UnescapeDataString(k.Value)));
		}

		protected override bool OnBackButtonPressed()
		{
			var top = CurrentSection?.Top;
			var bb = top == null ? null : GetBackButtonBehavior(top);
			if (bb?.Command != null) { if (bb.Command.CanExecute(bb.CommandParameter)) bb.Command.Execute(bb.CommandParameter); return true; }
			if (top != null && top != this && top.SendBackButtonPressed()) return true;
			if (CurrentSection != null && CurrentSection.Stack.Pages.Count > 0) { CurrentSection.Stack.PopAsync(true); return true; }
			return base.OnBackButtonPressed();
		}

		// The navigation bar's back arrow: the page's BackButtonBehavior, else a pop.
		internal void NavBarBack()
		{
			var top = CurrentSection?.Top;
			var bb = top == null ? null : GetBackButtonBehavior(top);
			if (bb?.Command != null) { if (bb.Command.CanExecute(bb.CommandParameter)) bb.Command.Execute(bb.CommandParameter); return; }
			if (bb != null && !bb.IsEnabled) return;
			if (CurrentSection?.Stack.Pages.Count > 0) CurrentSection.Stack.PopAsync(true);
		}

		sealed class ShellNavigation : NavigationProxy
		{
			readonly Shell shell;
			public ShellNavigation(Shell shell) { this.shell = shell; }
			protected override INavigation Stack => shell.CurrentSection?.Stack;
		}

		public static BackButtonBehavior GetBackButtonBehavior(BindableObject obj) => (BackButtonBehavior)obj.GetValue(BackButtonBehaviorProperty);
		public static void SetBackButtonBehavior(BindableObject obj, BackButtonBehavior behavior) => obj.SetValue(BackButtonBehaviorProperty, behavior);
		public static PresentationMode GetPresentationMode(BindableObject obj) => (PresentationMode)obj.GetValue(PresentationModeProperty);
		public static void SetPresentationMode(BindableObject obj, PresentationMode value) => obj.SetValue(PresentationModeProperty, value);
		public static FlyoutBehavior GetFlyoutBehavior(BindableObject obj) => (FlyoutBehavior)obj.GetValue(FlyoutBehaviorProperty);
		public static void SetFlyoutBehavior(BindableObject obj, FlyoutBehavior value) => obj.SetValue(FlyoutBehaviorProperty, value);
		public static bool GetNavBarIsVisible(BindableObject obj) => (bool)obj.GetValue(NavBarIsVisibleProperty);
		public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);
		public static bool GetNavBarHasShadow(BindableObject obj) => (bool)obj.GetValue(NavBarHasShadowProperty);
		public static void SetNavBarHasShadow(BindableObject obj, bool value) => obj.SetValue(NavBarHasShadowProperty, value);
		public static bool GetTabBarIsVisible(BindableObject obj) => (bool)obj.GetValue(TabBarIsVisibleProperty);
		public static void SetTabBarIsVisible(BindableObject obj, bool value) => obj.SetValue(TabBarIsVisibleProperty, value);
		public static View GetTitleView(BindableObject obj) => (View)obj.GetValue(TitleViewProperty);
		public static void SetTitleView(BindableObject obj, View value) => obj.SetValue(TitleViewProperty, value);
		public static Color GetBackgroundColor(BindableObject obj) => (Color)obj.GetValue(BackgroundColorProperty);
		public static void SetBackgroundColor(BindableObject obj, Color value) => obj.SetValue(BackgroundColorProperty, value);
		public static Color GetForegroundColor(BindableObject obj) => (Color)obj.GetValue(ForegroundColorProperty);
		public static void SetForegroundColor(BindableObject obj, Color value) => obj.SetValue(ForegroundColorProperty, value);
		public static Color GetTitleColor(BindableObject obj) => (Color)obj.GetValue(TitleColorProperty);
		public static void SetTitleColor(BindableObject obj, Color value) => obj.SetValue(TitleColorProperty, value);
		public static Color GetTabBarBackgroundColor(BindableObject obj) => (Color)obj.GetValue(TabBarBackgroundColorProperty);
		public static void SetTabBarBackgroundColor(BindableObject obj, Color value) => obj.SetValue(TabBarBackgroundColorProperty, value);
		public static Color GetUnselectedColor(BindableObject obj) => (Color)obj.GetValue(UnselectedColorProperty);
		public static void SetUnselectedColor(BindableObject obj, Color value) => obj.SetValue(UnselectedColorProperty, value);
		public static Color GetDisabledColor(BindableObject obj) => (Color)obj.GetValue(DisabledColorProperty);
		public static void SetDisabledColor(BindableObject obj, Color value) => obj.SetValue(DisabledColorProperty, value);
		public static DataTemplate GetItemTemplate(BindableObject obj) => (DataTemplate)obj.GetValue(ItemTemplateProperty);
		public static void SetItemTemplate(BindableObject obj, DataTemplate value) => obj.SetValue(ItemTemplateProperty, value);
		public static DataTemplate GetMenuItemTemplate(BindableObject obj) => (DataTemplate)obj.GetValue(MenuItemTemplateProperty);
		public static void SetMenuItemTemplate(BindableObject obj, DataTemplate value) => obj.SetValue(MenuItemTemplateProperty, value);
	}
	[Flags] public enum PresentationMode { NotAnimated = 1, Animated = 2, Modal = 4, ModalAnimated = 6, ModalNotAnimated = 5 }
}
