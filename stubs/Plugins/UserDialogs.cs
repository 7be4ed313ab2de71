// Stand-in for Acr.UserDialogs (not served here): UserDialogs.Instance.Loading shows a loading layer above the screen
// outline until it is disposed; Toast shows its message on the outline (as a recorded line "toast: ...").
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Acr.UserDialogs
{
	public enum ToastPosition { Top, Bottom }

	public class ToastConfig
	{
		public ToastConfig(string message) { Message = message; }
		public string Message { get; }
		public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);
		public ToastPosition Position { get; set; }
		public string Icon { get; set; }
		public System.Drawing.Color? BackgroundColor { get; set; }
		public System.Drawing.Color? MessageTextColor { get; set; }
	}

	public class UserDialogs
	{
		public static UserDialogs Instance { get; } = new UserDialogs();

		// the loading layer, shown while a Loading() is open
		sealed class LoadingDialog : ContentPage { }
		readonly LoadingDialog loading = new LoadingDialog { Title = "Loading..." };
		int open;

		UserDialogs() => Screen.OverlayProviders.Add(() => open > 0 ? new Page[] { loading } : new Page[0]);

		public IDisposable Loading(string title = null)
		{
			open++;
			return new Closing(() => open--);
		}

		public IDisposable Toast(string message, TimeSpan? dismissTimer = null) => Toast(new ToastConfig(message));

		public IDisposable Toast(ToastConfig config)
		{
			Screen.Record("toast: " + config.Message);
			return new Closing(() => { });
		}

		sealed class Closing : IDisposable
		{
			Action close;
			public Closing(Action close) { this.close = close; }
			public void Dispose() { close?.Invoke(); close = null; }
		}
	}
}
