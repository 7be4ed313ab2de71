// Stand-in for Xamarin.Essentials: the members the app calls. SecureStorage lives in one JSON file under
// FileSystem.AppDataDirectory (read fresh on each call, so a second start sees the first one's session);
// Browser/Launcher/Email/PhoneDialer open nothing and record the address on the screen; the picker answers with the
// file handed in for the next pick (FilePicker.PickedFilePath), else as cancelled; Geolocation answers the position handed in;
// Connectivity answers Internet until the network is cut (the host's "network none", or a test).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
	public static class FileSystem
	{
		static string appData;
		// Settable by the host or a test; default: $PRIVIRO_DATA_DIR, else <temp>/PriviRo.
		public static string AppDataDirectory
		{
			get
			{
				var d = appData ?? Environment.GetEnvironmentVariable("PRIVIRO_DATA_DIR");
				if (string.IsNullOrEmpty(d)) d = Path.Combine(Path.GetTempPath(), "PriviRo");
				Directory.CreateDirectory(d);
				return d;
			}
			set => appData = value;
		}
		public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
	}

	// The one settings file (SecureStorage values, tracked versions).
	static class SettingsFile
	{
		static readonly object gate = new object();
		static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "essentials.json");

		public static T Use<T>(Func<Dictionary<string, string>, (T result, bool changed)> f)
		{
			lock (gate)
			{
				var path = FilePath;
				var d = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();
				var r = f(d);
				if (r.changed) File.WriteAllText(path, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
				return r.result;
			}
		}
	}

	public static class SecureStorage
	{
		const string Prefix = "SecureStorage.";
		/// <summary>
		/// Values sit as plain text in the settings file, unlike Xamarin.Essentials, which encrypts
		/// them with the platform key store.
		/// </summary>
		public static Task<string> GetAsync(string key) => Task.FromResult(SettingsFile.Use(d => (d.TryGetValue(Prefix + key, out var v) ? v : null, false)));
		public static Task SetAsync(string key, string value)
		{
			if (value == null) throw new ArgumentNullException(nameof(value));
			SettingsFile.Use(d => { d[Prefix + key] = value; return (true, true); });
			return Task.CompletedTask;
		}
		public static bool Remove(string key) => SettingsFile.Use(d => { var r = d.Remove(Prefix + key); return (r, r); });
	}

	public static class VersionTracking
	{
		static Version AppVersion => (Xamarin.Forms.Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly())?.GetName().Version ?? new Version(1, 0, 0, 0);
		public static string CurrentVersion => AppVersion.ToString(3);
		public static string CurrentBuild => AppVersion.Revision.ToString();
		// Adds the running version to the versions seen (kept in the settings file).
		public static void Track() => SettingsFile.Use(d =>
		{
			var seen = d.TryGetValue("VersionTracking.Versions", out var s) ? s.Split('|').ToList() : new List<string>();
			if (seen.Contains(CurrentVersion)) return (false, false);
			seen.Add(CurrentVersion);
			d["VersionTracking.Versions"] = string.Join("|", seen);
			return (true, true);
		});
	}

	public readonly struct DevicePlatform
	{
		readonly string name;
		DevicePlatform(string n) { name = n; }
		public static DevicePlatform Create(string n) => new DevicePlatform(n);
		public override string ToString() => name ?? "";
	}

	public readonly struct DeviceIdiom
	{
		readonly string name;
		DeviceIdiom(string n) { name = n; }
		public static DeviceIdiom Create(string n) => new DeviceIdiom(n);
		public override string ToString() => name ?? "";
	}

	// DeviceType is a string here: a Xamarin.Essentials.DeviceType enum would clash with SellaNex.DeviceType
	// in the files that use both namespaces.
	public static class DeviceInfo
	{
		public static string Name => Environment.MachineName;
		/// <summary>
		/// Always "unknown" in this stub, while Xamarin.Essentials reports the device maker.
		/// </summary>
		public static string Manufacturer => "unknown";
		public static string Model => RuntimeInformation.OSDescription;
		public static string VersionString => Environment.OSVersion.Version.ToString();
		public static DevicePlatform Platform => DevicePlatform.Create(Xamarin.Forms.Device.RuntimePlatform);
		public static DeviceIdiom Idiom => DeviceIdiom.Create(Xamarin.Forms.Device.Idiom.ToString());
		/// <summary>
		/// Always "Virtual", even on a physical machine, while the library tells physical from
		/// virtual devices.
		/// </summary>
		public static string DeviceType => "Virtual";
	}

	public static class DeviceDisplay
	{
		public static bool KeepScreenOn { get; set; }
	}

	public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

	public class ConnectivityChangedEventArgs : EventArgs
	{
		public ConnectivityChangedEventArgs(NetworkAccess access) { NetworkAccess = access; }
		public NetworkAccess NetworkAccess { get; }
	}

	public static class Connectivity
	{
		// Internet, unless the host or a test cuts the network
		static NetworkAccess access = NetworkAccess.Internet;
		public static NetworkAccess NetworkAccess { get => access; set { access = value; ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value)); } }
		public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
	}

	public static class MainThread
	{
		public static bool IsMainThread => !Xamarin.Forms.Device.IsInvokeRequired;
	}

	public static class Browser
	{
		public static Task OpenAsync(string uri) { Screen.Record("browser: " + uri); return Task.CompletedTask; }
	}

	public class ReadOnlyFile
	{
		public ReadOnlyFile(string fullPath) { FullPath = fullPath; }
		public string FullPath { get; }
	}

	public class OpenFileRequest
	{
		public ReadOnlyFile File { get; set; }
	}

	public static class Launcher
	{
		public static Task OpenAsync(OpenFileRequest request) { Screen.Record("open file: " + request?.File?.FullPath); return Task.CompletedTask; }
	}

	public class EmailAttachment
	{
		public EmailAttachment(string fullPath) { FullPath = fullPath; }
		public string FullPath { get; }
	}

	public class EmailMessage
	{
		public EmailMessage(string subject, string body, params string[] to) { Subject = subject; Body = body; To = to?.ToList() ?? new List<string>(); }
		public string Subject { get; set; }
		public string Body { get; set; }
		public List<string> To { get; set; }
		public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
	}

	public static class Email
	{
		public static Task ComposeAsync(string subject, string body, params string[] to) => ComposeAsync(new EmailMessage(subject, body, to));
		public static Task ComposeAsync(EmailMessage message)
		{
			Screen.Record("email to: " + string.Join(", ", message.To) + " subject: " + message.Subject + (message.Attachments.Count > 0 ? " attachments: " + string.Join(", ", message.Attachments.Select(a => Path.GetFileName(a.FullPath))) : ""));
			return Task.CompletedTask;
		}
	}

	public static class PhoneDialer
	{
		// as the platform's: an empty number is refused
		public static void Open(string number) => Screen.Record("dial: " + (string.IsNullOrWhiteSpace(number) ? throw new ArgumentNullException(nameof(number)) : number));
	}

	public class Location
	{
		public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public static class Geolocation
	{
		// Settable by the host or a test: the device's last known fix (null: none).
		public static Location LastKnownLocation { get; set; }
		public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(LastKnownLocation);
	}

	public class FileResult
	{
		public FileResult(string fullPath) { FullPath = fullPath; }
		public string FullPath { get; }
		public string FileName => Path.GetFileName(FullPath);
		public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
	}

	public static class FilePicker
	{
		// Settable by the host or a test: the file the user picks next (one pick); null means the user cancels.
		public static string PickedFilePath { get; set; }
		public static Task<FileResult> PickAsync()
		{
			var path = PickedFilePath;
			PickedFilePath = null;
			return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(path));
		}
	}

	// Only brought in by `using static`; the app asks Plugin.Permissions instead.
	public static class Permissions
	{
	}

	public static class Platform
	{
		// Android: Platform.Init(Activity, Bundle).
		public static void Init(object activity, object bundle) { }
	}

	public class FeatureNotSupportedException : NotSupportedException
	{
		public FeatureNotSupportedException() { }
		public FeatureNotSupportedException(string message) : base(message) { }
	}

	public class FeatureNotEnabledException : InvalidOperationException
	{
		public FeatureNotEnabledException() { }
		public FeatureNotEnabledException(string message) : base(message) { }
	}

	public class PermissionException : UnauthorizedAccessException
	{
		public PermissionException(string message) : base(message) { }
	}
}
