// Stand-in for Microsoft.AppCenter (+ .Analytics, .Crashes): there is no AppCenter service here, so starting,
// tracking events and tracking errors send nothing; no crash of a previous session is ever known.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static void Start(string appSecret, params Type[] services) { }
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null) { }
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class AndroidErrorDetails
	{
		public string StackTrace { get; set; }
	}

	public class iOSErrorDetails
	{
		public string Signal { get; set; }
	}

	public class ErrorReport
	{
		public string StackTrace { get; set; }
		public AndroidErrorDetails AndroidDetails { get; set; }
		public iOSErrorDetails iOSDetails { get; set; }
	}

	public static class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null) { }
		public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(false);
		public static Task<ErrorReport> GetLastSessionCrashReportAsync() => Task.FromResult<ErrorReport>(null);
	}
}
