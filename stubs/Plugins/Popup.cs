// Stand-in for Rg.Plugins.Popup: PopupPage, the popup stack (PopupNavigation.Instance) shown on top of the
// screen outline, the INavigation extensions, animations as plain properties, Popup.Init/SendBackPressed (Android).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Rg.Plugins.Popup.Enums
{
	public enum MoveAnimationOptions { Center, Left, Right, Top, Bottom }
}

namespace Rg.Plugins.Popup.Contracts
{
	public interface IPopupAnimation
	{
	}

	public interface IPopupNavigation
	{
		IReadOnlyList<PopupPage> PopupStack { get; }
		Task PushAsync(PopupPage page, bool animate = true);
		Task PopAsync(bool animate = true);
		Task PopAllAsync(bool animate = true);
		Task RemovePageAsync(PopupPage page, bool animate = true);
	}
}

namespace Rg.Plugins.Popup.Animations
{
	// Kept, not run.
	public class ScaleAnimation : IPopupAnimation
	{
		public uint DurationIn { get; set; } = 200;
		public uint DurationOut { get; set; } = 200;
		public Easing EasingIn { get; set; } = Easing.Linear;
		public Easing EasingOut { get; set; } = Easing.Linear;
		public MoveAnimationOptions PositionIn { get; set; }
		public MoveAnimationOptions PositionOut { get; set; }
		public double ScaleIn { get; set; } = 0.8;
		public double ScaleOut { get; set; } = 0.8;
		public bool HasBackgroundAnimation { get; set; } = true;
	}
}

namespace Rg.Plugins.Popup.Pages
{
	public class PopupPage : ContentPage
	{
		public static readonly BindableProperty AnimationProperty = BindableProperty.Create(nameof(Animation), typeof(IPopupAnimation), typeof(PopupPage), null);
		public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty = BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

		public IPopupAnimation Animation { get => (IPopupAnimation)GetValue(AnimationProperty); set => SetValue(AnimationProperty, value); }
		public bool CloseWhenBackgroundIsClicked { get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty); set => SetValue(CloseWhenBackgroundIsClickedProperty, value); }

		public event EventHandler BackgroundClicked;

		// A popup that doesn't handle the back button is closed by it.
		protected override bool OnBackButtonPressed() => false;

		// True when the popup should close on a tap outside it.
		protected virtual bool OnBackgroundClicked() => CloseWhenBackgroundIsClicked;

		// A tap outside the popup's content (the host's "tap background").
		public async Task SendBackgroundClick()
		{
			BackgroundClicked?.Invoke(this, EventArgs.Empty);
			if (OnBackgroundClicked() && PopupNavigation.Instance.PopupStack.Contains(this))
				await PopupNavigation.Instance.RemovePageAsync(this);
		}
	}
}

namespace Rg.Plugins.Popup.Services
{
	public static class PopupNavigation
	{
		public static IPopupNavigation Instance { get; } = new PopupStackNavigation();
		// The popups are drawn above the current page of the screen outline, top-most last.
		static PopupNavigation() => Screen.OverlayProviders.Add(() => Instance.PopupStack);
		public static Task PushAsync(PopupPage page, bool animate = true) => Instance.PushAsync(page, animate);

		sealed class PopupStackNavigation : IPopupNavigation
		{
			readonly List<PopupPage> stack = new List<PopupPage>();
			public IReadOnlyList<PopupPage> PopupStack => stack.ToList();

			/// <summary>
			/// animate is ignored and the returned task is already complete: the page is added and
			/// told it appears at once. The plugin instead plays the popup's Animation.
			/// </summary>
			public Task PushAsync(PopupPage page, bool animate = true)
			{
				if (stack.Contains(page)) throw new InvalidOperationException("The popup is shown already");
				stack.Add(page);
				page.SendAppearing();
				return Task.CompletedTask;
			}

			public Task PopAsync(bool animate = true)
			{
				if (stack.Count == 0) throw new InvalidOperationException("No popup is shown");
				return RemovePageAsync(stack[stack.Count - 1], animate);
			}

			public async Task PopAllAsync(bool animate = true)
			{
				foreach (var p in stack.AsEnumerable().Reverse().ToList())
					await RemovePageAsync(p, animate);
			}

			/// <summary>
			/// Removal is likewise immediate, with no closing animation.
			/// </summary>
			public Task RemovePageAsync(PopupPage page, bool animate = true)
			{
				if (page == null || !stack.Remove(page)) throw new InvalidOperationException("The popup is not shown");
				page.SendDisappearing();
				return Task.CompletedTask;
			}
		}
	}
}

namespace Rg.Plugins.Popup.Extensions
{
	public static class NavigationExtension
	{
		public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true) => PopupNavigation.Instance.PushAsync(page, animate);
		public static Task PopPopupAsync(this INavigation sender, bool animate = true) => PopupNavigation.Instance.PopAsync(animate);
		public static Task PopAllPopupAsync(this INavigation sender, bool animate = true) => PopupNavigation.Instance.PopAllAsync(animate);
	}
}

namespace Rg.Plugins.Popup
{
	public static class Popup
	{
		// Android: Popup.Init(Context).
		public static void Init(object context) { }

		// Android back button: true when a popup is open; the top popup closes unless it handles the back itself.
		public static bool SendBackPressed(Action backPressedHandler = null)
		{
			var top = PopupNavigation.Instance.PopupStack.LastOrDefault();
			if (top == null)
				return false;
			if (!top.SendBackButtonPressed())
			{
				backPressedHandler?.Invoke();
				PopupNavigation.Instance.RemovePageAsync(top);
			}
			return true;
		}
	}
}
