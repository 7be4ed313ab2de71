using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZonesPage : ContentPage {
        public ZonesPage() {
            InitializeComponent();
            var refGrd = (from x in lstStandAloneZone.Children where x.GetType() == typeof(Grid) select x as Grid).FirstOrDefault();
            if (refGrd != null) {
                _maxW = refGrd.Width;
            }
            if (TalmenexDevice.DevData.Zones.Exists((x) => x.IdxOnDevice < 0)) {
                tbiCopy.IsVisible = true;
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.CurrentPage = Title;

            AndroidNotificationPickerDelegate.IntAction = SetGeneralInterval;
        }

        void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (e.CurrentSelection.Count > 0) {
                Zone dBlock = (Zone)((ItemsView)sender).SelectedItem;
                if (dBlock.Name != App.MainDevice.SelectedName.Value) {
                    ((ItemsView)sender).SelectedItem = null;
                    bool navResult = App.MemCachedRequest($"ZoneDetailPage?{TypeInfoParamName}N&{NameInfoParamName}={dBlock.Name}");
#if DEBUG
                    Console.WriteLine(navResult.ToString());
#endif
                }
            }
        }

        async private void ThisZonesPage_ChildRemoved(object sender, ElementEventArgs e)
        {
            await App.OfflineCollectConfigFile();
        }
    }
}
