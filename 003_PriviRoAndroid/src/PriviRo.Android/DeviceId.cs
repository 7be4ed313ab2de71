/*
 * Gives DependencyService the device's Android secure-settings id as its identifier.
 */
using Android.Provider;
using PriviRo.DependencyServices;

[assembly: Xamarin.Forms.Dependency(typeof(PriviRo.Droid.DeviceId))]
namespace PriviRo.Droid {
    public class DeviceId : IDeviceId {
        public string GetIdentifier() => Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
    }
}
