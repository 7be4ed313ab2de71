// Stand-in for Plugin.Permissions (+ .Abstractions): on this host every permission the app asks for is granted.
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
	public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
	public abstract class BasePermission
	{
		public virtual Task<PermissionStatus> CheckPermissionStatusAsync() => Task.FromResult(PermissionStatus.Granted);
		/// <summary>
		/// Nothing is asked of the user here. The plugin shows Android's permission prompt when the
		/// permission is not yet granted.
		/// </summary>
		public virtual Task<PermissionStatus> RequestPermissionAsync() => Task.FromResult(PermissionStatus.Granted);
	}

	public class LocationPermission : BasePermission { }
	public class StoragePermission : BasePermission { }

	public class PermissionsImplementation
	{
		public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

		public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new() => new T().CheckPermissionStatusAsync();
		public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new() => new T().RequestPermissionAsync();

		// Android: OnRequestPermissionsResult(int, string[], Permission[]); the Permission[] comes in as object.
		public void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults) { }
	}

	public static class CrossPermissions
	{
		public static PermissionsImplementation Current => PermissionsImplementation.Current;
	}
}
