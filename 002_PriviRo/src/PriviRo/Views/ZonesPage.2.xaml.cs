using Talmenex.Models;
using Talmenex.Sati;
using PriviRo.Resx;
using PriviRo.Utility;
using PriviRo.ViewModels;
using PriviRo.Views.Input;
using PriviRo.Views.Input.ObjectEventMessage;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PriviRo.Views.ZonesPage;
using Device = Talmenex.Device;

namespace PriviRo.Views
{
    public partial class ZonesPage : ContentPage
    {
        private void __InitComponentRuntime()
        {
            this.LoadFromXaml(typeof(ZonesPage));
            this.ThisZonesPage = this.FindByName<ContentPage>("ThisZonesPage");
            this.cvItems = this.FindByName<CollectionView>("cvItems");
        }
        private sealed partial class mf
        {
            internal object[] parentValues;
            internal ZonesPage root;
        }
    }
}
