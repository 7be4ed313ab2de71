// The project's platform service interfaces (PriviRo.DependencyServices), implemented by the Android head.
namespace PriviRo.DependencyServices
{
    public interface IPushNotification
    {
        string GetToken();
        void DismissNotification(string systemId);
    }

    public interface IDeviceId
    {
        string GetIdentifier();
    }
}
