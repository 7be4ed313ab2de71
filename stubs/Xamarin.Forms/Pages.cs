// Stand-in for Xamarin.Forms pages, Application and navigation (navigation stacks, modal stack, alerts on the screen).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public interface INavigation
	{
		IReadOnlyList<Page> NavigationStack { get; }
		IReadOnlyList<Page> ModalStack { get; }
		void InsertPageBefore(Page page, Page before);
		Task<Page> PopAsync();
		Task<Page> PopAsync(bool animated);
		Task<Page> PopModalAsync();
		Task<Page> PopModalAsync(bool animated);
		Task PopToRootAsync();
		Task PopToRootAsync(bool animated);
		Task PushAsync(Page page);
		Task PushAsync(Page page, bool animated);
		Task PushModalAsync(Page page);
		Task PushModalAsync(Page page, bool animated);
		void RemovePage(Page page);
	}

	// Navigation of an element: the stack of the NavigationPage or Shell section it sits in, and the application's modal stack.
	public class NavigationProxy : INavigation
	{
		readonly Element owner;
		public NavigationProxy(Element owner) { this.owner = owner; }
		internal NavigationProxy() { }

		protected virtual INavigation Stack
		{
			get
			{
				for (var e = owner; e != null; e = e.Parent)
				{
					if (e is NavigationPage np) return np.Stack;
					if (e is ShellSection ss) return ss.Stack;
					if (e is Shell sh) return sh.CurrentItem?.CurrentItem?.Stack;
					if (e is Page p && e.Parent is Application a && a.MainPage != p) return null;
				}
				var app = Application.Current;
				var main = app?.MainPage;
				if (main is NavigationPage mp) return mp.Stack;
				if (main is Shell s2) return s2.CurrentItem?.CurrentItem?.Stack;
				return null;
			}
		}
		static ModalStack Modal => Application.Current?.Modal ?? throw new InvalidOperationException("No Application");

		public IReadOnlyList<Page> NavigationStack => Stack?.NavigationStack ?? (owner is Page p ? new[] { p } : new Page[0]);
		public IReadOnlyList<Page> ModalStack => Application.Current?.Modal.Pages ?? new List<Page>();
		public void InsertPageBefore(Page page, Page before) => Need().InsertPageBefore(page, before);
		public Task<Page> PopAsync() => PopAsync(true);
		public Task<Page> PopAsync(bool animated) => Need().PopAsync(animated);
		public Task<Page> PopModalAsync() => PopModalAsync(true);
		public Task<Page> PopModalAsync(bool animated) => Modal.PopAsync();
		public Task PopToRootAsync() => PopToRootAsync(true);
		public Task PopToRootAsync(bool animated) => Need().PopToRootAsync(animated);
		public Task PushAsync(Page page) => PushAsync(page, true);
		public Task PushAsync(Page page, bool animated) => Need().PushAsync(page, animated);
		public Task PushModalAsync(Page page) => PushModalAsync(page, true);
		public Task PushModalAsync(Page page, bool animated) => Modal.PushAsync(page);
		public void RemovePage(Page page) => Need().RemovePage(page);
		INavigation Need() => Stack ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
	}

	// A plain page stack (NavigationPage and ShellSection use one).
	internal sealed class PageStack : INavigation
	{
		readonly Element owner;
		internal readonly List<Page> Pages = new List<Page>();
		internal Func<Page> Root;
		internal Func<Page, bool> BeforePush;
		public PageStack(Element owner) { this.owner = owner; }
		List<Page> All { get { var l = new List<Page>(); var r = Root?.Invoke(); if (r != null) l.Add(r); l.AddRange(Pages); return l; } }
		public IReadOnlyList<Page> NavigationStack => All;
		public IReadOnlyList<Page> ModalStack => Application.Current?.Modal.Pages ?? new List<Page>();
		public void InsertPageBefore(Page page, Page before)
		{
			int i = Pages.IndexOf(before);
			// When before is the root, the page goes to index 0 of Pages, which is just above the
			// root, unlike Xamarin.Forms, where it goes below the root and becomes the new root
			// page.
			if (i < 0) { if (before == Root?.Invoke()) i = 0; else throw new ArgumentException("before must be a child of the NavigationPage", nameof(before)); }
			Pages.Insert(i, page); owner.AddLogical(page);
		}
		public Task<Page> PopAsync(bool animated)
		{
			if (Pages.Count == 0) return Task.FromResult<Page>(null);
			var p = Pages[Pages.Count - 1];
			Pages.RemoveAt(Pages.Count - 1);
			owner.RemoveLogical(p);
			(owner as NavigationPage)?.RaisePopped(p);
			Application.Current?.UpdateShown();
			return Task.FromResult(p);
		}
		public Task PopToRootAsync(bool animated)
		{
			foreach (var p in Pages.ToList()) owner.RemoveLogical(p);
			Pages.Clear();
			Application.Current?.UpdateShown();
			return Task.CompletedTask;
		}
		public Task PushAsync(Page page, bool animated)
		{
			if (page == null) throw new ArgumentNullException(nameof(page));
			if (All.Contains(page)) throw new InvalidOperationException("Page must not already have a parent.");
			Pages.Add(page); owner.AddLogical(page);
			Application.Current?.UpdateShown();
			return Task.CompletedTask;
		}
		public void RemovePage(Page page)
		{
			if (!Pages.Remove(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page");
			owner.RemoveLogical(page);
			Application.Current?.UpdateShown();
		}
		public Task<Page> PopAsync() => PopAsync(true);
		public Task<Page> PopModalAsync() => Application.Current.Modal.PopAsync();
		public Task<Page> PopModalAsync(bool animated) => PopModalAsync();
		public Task PopToRootAsync() => PopToRootAsync(true);
		public Task PushAsync(Page page) => PushAsync(page, true);
		public Task PushModalAsync(Page page) => Application.Current.Modal.PushAsync(page);
		public Task PushModalAsync(Page page, bool animated) => PushModalAsync(page);
	}

	internal sealed class ModalStack
	{
		readonly Application app;
		public readonly List<Page> Pages = new List<Page>();
		public ModalStack(Application app) { this.app = app; }
		public Task PushAsync(Page page)
		{
			Pages.Add(page); app.AddLogical(page);
			app.UpdateShown();
			app.RaiseModal(page, true);
			return Task.CompletedTask;
		}
		public Task<Page> PopAsync()
		{
			if (Pages.Count == 0) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
			var p = Pages[Pages.Count - 1];
			Pages.RemoveAt(Pages.Count - 1);
			app.RemoveLogical(p);
			app.UpdateShown();
			app.RaiseModal(p, false);
			return Task.FromResult(p);
		}
	}

	public class ModalEventArgs : EventArgs { public ModalEventArgs(Page modal) { Modal = modal; } public Page Modal { get; } }

	public class Application : Element
	{
		static Application current;
		Page mainPage;
		ResourceDictionary resources;
		internal readonly ModalStack Modal;
		readonly List<Page> shown = new List<Page>();

		public Application() { Modal = new ModalStack(this); Current = this; }
		public static Application Current { get => current; set => current = value; }
		internal ResourceDictionary ResourcesIfAny => resources;
		public ResourceDictionary Resources { get => resources ?? (resources = new ResourceDictionary()); set => resources = value; }
		public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
		/// <summary>
		/// Nothing is saved here and the task is already complete, unlike Xamarin.Forms, which
		/// writes Properties to storage.
		/// </summary>
		public Task SavePropertiesAsync() => Task.CompletedTask;
		public event EventHandler<ModalEventArgs> ModalPushed;
		public event EventHandler<ModalEventArgs> ModalPopped;
		public event EventHandler<Page> PageAppearing;
		public event EventHandler<Page> PageDisappearing;
		/// <summary>
		/// Always Light here: UserAppTheme has no effect on it and RequestedThemeChanged is never
		/// raised, unlike Xamarin.Forms, which reports the system theme or the user's choice and
		/// raises the event when it changes.
		/// </summary>
		public OSAppTheme RequestedTheme => OSAppTheme.Light;
		public OSAppTheme UserAppTheme { get; set; }
		public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;

		public Page MainPage
		{
			get => mainPage;
			set
			{
				if (value == null) throw new ArgumentNullException(nameof(value));
				if (mainPage == value) return;
				OnPropertyChanging();
				var old = mainPage;
				mainPage = value;
				// a new main page starts a new navigation: the modal pages go
				foreach (var m in Modal.Pages.ToList()) RemoveLogical(m);
				Modal.Pages.Clear();
				if (old != null) RemoveLogical(old);
				AddLogical(value);
				OnPropertyChanged();
				UpdateShown();
			}
		}

		protected virtual void OnStart() { }
		protected virtual void OnSleep() { }
		protected virtual void OnResume() { }
		protected virtual void OnAppLinkRequestReceived(Uri uri) { }
		// Lifecycle entry points the host calls.
		public void SendStart() => OnStart();
		public void SendSleep() => OnSleep();
		public void SendResume() => OnResume();
		public void SendOnAppLinkRequestReceived(Uri uri) => OnAppLinkRequestReceived(uri);

		// The chain of pages on screen now (outermost first): root page, navigation/shell parts, modal top.
		internal List<Page> ShownChain()
		{
			var chain = new List<Page>();
			Page p = Modal.Pages.Count > 0 ? Modal.Pages[Modal.Pages.Count - 1] : mainPage;
			while (p != null)
			{
				chain.Add(p);
				p = p.ShownChild;
			}
			return chain;
		}

		// Sends Appearing/Disappearing to the pages that came on or went off the screen.
		internal int SuspendShown;
		internal void UpdateShown()
		{
			if (SuspendShown > 0) return;
			var now = ShownChain();
			var gone = shown.Where(p => !now.Contains(p)).ToList();
			var come = now.Where(p => !shown.Contains(p)).ToList();
			shown.Clear(); shown.AddRange(now);
			for (int i = gone.Count - 1; i >= 0; i--) { gone[i].SendDisappearing(); PageDisappearing?.Invoke(this, gone[i]); }
			foreach (var p in come) { p.SendAppearing(); PageAppearing?.Invoke(this, p); }
		}
		internal void RaiseModal(Page p, bool pushed) { if (pushed) ModalPushed?.Invoke(this, new ModalEventArgs(p)); else ModalPopped?.Invoke(this, new ModalEventArgs(p)); }
	}

	public enum OSAppTheme { Unspecified, Light, Dark }
	public class AppThemeChangedEventArgs : EventArgs { public AppThemeChangedEventArgs(OSAppTheme t) { RequestedTheme = t; } public OSAppTheme RequestedTheme { get; } }

	public class Page : VisualElement
	{
		public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
		public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), null);
		public static readonly BindableProperty BackgroundImageSourceProperty = BindableProperty.Create(nameof(BackgroundImageSource), typeof(ImageSource), typeof(Page), null);
		public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);
		public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));
		public const string BusySetSignalName = "Xamarin.BusySet";
		public const string AlertSignalName = "Xamarin.SendAlert";
		public const string ActionSheetSignalName = "Xamarin.ShowActionSheet";

		public Page() { ToolbarItems = new ElementCollection<ToolbarItem>(this); }
		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
		public ImageSource BackgroundImageSource { get => (ImageSource)GetValue(BackgroundImageSourceProperty); set => SetValue(BackgroundImageSourceProperty, value); }
		public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
		public IList<ToolbarItem> ToolbarItems { get; }
		public bool IsShown { get; private set; }
		public event EventHandler Appearing;
		public event EventHandler Disappearing;
		public event EventHandler LayoutChanged;

		// The page shown inside this one (navigation top, current tab, shell content), if any.
		internal virtual Page ShownChild => null;

		protected virtual void OnAppearing() { }
		protected virtual void OnDisappearing() { }
		protected virtual bool OnBackButtonPressed() => false;
		// Back button: true when the page handled it.
		public bool SendBackButtonPressed() => OnBackButtonPressed();
		internal bool BackDefault() => base.GetType() == null;
		public void SendAppearing() { if (IsShown) return; IsShown = true; OnAppearing(); Appearing?.Invoke(this, EventArgs.Empty); }
		public void SendDisappearing() { if (!IsShown) return; IsShown = false; OnDisappearing(); Disappearing?.Invoke(this, EventArgs.Empty); }
		public void ForceLayout() => LayoutChanged?.Invoke(this, EventArgs.Empty);
		protected virtual void LayoutChildren(double x, double y, double width, double height) { }
		/// <summary>
		/// Empty here, unlike Xamarin.Forms, where it lays out the page's children again.
		/// </summary>
		protected void UpdateChildrenLayout() { }

		/// <summary>
		/// Dialogs are only queued in Dialog.Pending and their tasks stay incomplete until Choose
		/// is called on them, unlike Xamarin.Forms, which shows the dialog on the platform and
		/// completes it when the user answers.
		/// </summary>
		public Task DisplayAlert(string title, string message, string cancel) => Dialog.Show(DialogKind.Alert, title, message, null, cancel, null, new string[0]);
		public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
			=> (await Dialog.Show(DialogKind.Alert, title, message, accept, cancel, null, new string[0])) == accept && accept != null;
		public Task<bool> DisplayAlert(string title, string message, string accept, string cancel, FlowDirection flowDirection) => DisplayAlert(title, message, accept, cancel);
		public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons) => Dialog.Show(DialogKind.ActionSheet, title, null, destruction, cancel, null, buttons ?? new string[0]);
		public Task<string> DisplayActionSheet(string title, string cancel, string destruction, FlowDirection flowDirection, params string[] buttons) => DisplayActionSheet(title, cancel, destruction, buttons);
		/// <summary>
		/// The maximum length and keyboard are ignored here, unlike Xamarin.Forms, which applies
		/// both to the prompt's entry field.
		/// </summary>
		public Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Keyboard keyboard = default(Keyboard), string initialValue = "")
			=> Dialog.Show(DialogKind.Prompt, title, message, accept, cancel, placeholder, new string[0], initialValue);
	}

	[ContentProperty("Content")]
	public class ContentPage : TemplatedPage
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null, propertyChanged: (b, o, n) => { var e = (Element)b; e.RemoveLogical(o as Element); e.AddLogical(n as Element); });
		public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
	}
	/// <summary>
	/// No ControlTemplate property exists here, unlike Xamarin.Forms, where a templated page can
	/// take one.
	/// </summary>
	public class TemplatedPage : Page
	{
	}

	public class NavigationEventArgs : EventArgs { public NavigationEventArgs(Page page) { Page = page; } public Page Page { get; } }

	public class NavigationPage : Page
	{
		public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(Page), true);
		public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
		public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(Page), null);
		public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null);
		public static readonly BindableProperty TitleIconImageSourceProperty = BindableProperty.CreateAttached("TitleIconImageSource", typeof(ImageSource), typeof(NavigationPage), null);
		public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
		public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);
		internal readonly PageStack Stack;
		Page root;

		public NavigationPage() { Stack = new PageStack(this) { Root = () => root }; Navigation = Stack; }
		public NavigationPage(Page root) : this() { this.root = root; AddLogical(root); }
		public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
		public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
		public Page RootPage => root;
		public Page CurrentPage => Stack.Pages.Count > 0 ? Stack.Pages[Stack.Pages.Count - 1] : root;
		internal override Page ShownChild => CurrentPage;
		public event EventHandler<NavigationEventArgs> Popped;
		/// <summary>
		/// Pushed and PoppedToRoot are never raised in this stub, unlike Xamarin.Forms, which
		/// raises them after a push and after a pop to the root.
		/// </summary>
		public event EventHandler<NavigationEventArgs> Pushed;
		public event EventHandler<NavigationEventArgs> PoppedToRoot;
		internal void RaisePopped(Page p) => Popped?.Invoke(this, new NavigationEventArgs(p));
		public Task PushAsync(Page page) => Stack.PushAsync(page, true);
		public Task<Page> PopAsync() => Stack.PopAsync(true);
		public Task PopToRootAsync() => Stack.PopToRootAsync(true);
		protected override bool OnBackButtonPressed()
		{
			if (CurrentPage != null && CurrentPage != this && CurrentPage.SendBackButtonPressed()) return true;
			if (Stack.Pages.Count > 0) { Stack.PopAsync(true); return true; }
			return base.OnBackButtonPressed();
		}

		public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
		public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
		public static bool GetHasBackButton(Page page) => (bool)page.GetValue(HasBackButtonProperty);
		public static void SetHasBackButton(Page page, bool value) => page.SetValue(HasBackButtonProperty, value);
		public static string GetBackButtonTitle(BindableObject page) => (string)page.GetValue(BackButtonTitleProperty);
		public static void SetBackButtonTitle(BindableObject page, string value) => page.SetValue(BackButtonTitleProperty, value);
		public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);
		public static void SetTitleView(BindableObject bindable, View value) => bindable.SetValue(TitleViewProperty, value);
		public static ImageSource GetTitleIconImageSource(BindableObject bindable) => (ImageSource)bindable.GetValue(TitleIconImageSourceProperty);
		public static void SetTitleIconImageSource(BindableObject bindable, ImageSource value) => bindable.SetValue(TitleIconImageSourceProperty, value);
	}
}

namespace Xamarin.Forms.Internals
{
	internal enum DialogKind { Alert, ActionSheet, Prompt }
	// A pending alert / action sheet / prompt; the screen shows it and completes it on a tap.
	public sealed class Dialog
	{
		internal DialogKind Kind;
		public string Title { get; internal set; }
		public string Message { get; internal set; }
		public string Accept { get; internal set; }
		public string Cancel { get; internal set; }
		public string Placeholder { get; internal set; }
		public string Input { get; set; }
		public IReadOnlyList<string> Buttons { get; internal set; }
		internal TaskCompletionSource<string> Tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		public static readonly List<Dialog> Pending = new List<Dialog>();

		internal static Task<string> Show(DialogKind kind, string title, string message, string accept, string cancel, string placeholder, string[] buttons, string input = null)
		{
			var d = new Dialog { Kind = kind, Title = title, Message = message, Accept = accept, Cancel = cancel, Placeholder = placeholder, Buttons = buttons, Input = input };
			lock (Pending) Pending.Add(d);
			return d.Tcs.Task;
		}
		// Every button the user can tap, in screen order.
		public IEnumerable<string> AllButtons()
		{
			foreach (var b in Buttons) yield return b;
			if (Accept != null) yield return Accept;
			if (Cancel != null) yield return Cancel;
		}
		// Completes the dialog as if the button was tapped.
		public void Choose(string button)
		{
			lock (Pending) Pending.Remove(this);
			if (Kind == DialogKind.Prompt) Tcs.TrySetResult(button == Accept ? (Input ?? "") : null);
			else Tcs.TrySetResult(button);
		}
	}
}
